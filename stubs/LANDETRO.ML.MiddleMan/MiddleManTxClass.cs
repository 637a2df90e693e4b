// Stands in for the MiddleMan queue writer (COM class MiddleManTx): Init makes the queue folders that writers put message files in.
namespace LANDETRO.ML.MiddleMan
{
    public class MiddleManTxClass : IMiddleManTx
    {
        public void Init(IPropertyBag pPropertyBag)
        {
            new MiddleManQueues(pPropertyBag);
        }
    }
}
