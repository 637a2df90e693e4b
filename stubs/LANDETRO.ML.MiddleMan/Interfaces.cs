// Stands in for the interfaces of the maker's MiddleMan queue COM component.
namespace LANDETRO.ML.MiddleMan
{
    /// <summary>The OLE property bag the queue's settings are handed in.</summary>
    public interface IPropertyBag
    {
        void Read(string pszPropName, out object pVar, object pErrorLog);
        void Write(string pszPropName, ref object pVar);
    }

    public interface IMiddleManPropertyBag
    {
        void Write(string pszPropName, ref object pVar);
    }

    /// <summary>Walks a message's properties.</summary>
    public interface IMiddleManPropertyBagEnum
    {
        void Reset();
        bool Next(out string pszPropName, out object pVar);
    }

    public interface IMiddleManRxMessage
    {
        void ReceiveTransBegin();
        void ReceiveTransCommit();
        void ReceiveTransAbort(MIDDLEMAN_SEND_REASON reason);
    }

    public interface IMiddleManRx
    {
        void Init(IPropertyBag pPropertyBag);
        /// <summary>Waits for the next message of the queues; null once StopWaitOnQueue was called.</summary>
        IMiddleManRxMessage StartWaitOnQueue();
        void StopWaitOnQueue();
    }

    public interface IMiddleManRxRecovery
    {
        void Init(IPropertyBag pPropertyBag);
        /// <summary>Starts a pass over the messages now in the recovery queue.</summary>
        void Reset();
        /// <summary>The next message of the pass; null at its end.</summary>
        IMiddleManRxMessage GetNext();
    }

    public interface IMiddleManTx
    {
        void Init(IPropertyBag pPropertyBag);
    }

    public enum MIDDLEMAN_SEND_REASON
    {
        SUCCESS = 0,
        FAIL_UNEXPECTED = 1
    }
}
