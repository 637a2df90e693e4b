// Stands in for the MiddleMan queue reader (COM class MiddleManRx).
using System.Threading;

namespace LANDETRO.ML.MiddleMan
{
    public class MiddleManRxClass : IMiddleManRx
    {
        private static readonly int PollMilliseconds = 500;
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private MiddleManQueues _queues;

        public void Init(IPropertyBag pPropertyBag)
        {
            _queues = new MiddleManQueues(pPropertyBag);
            _queues.ReturnUnfinished(_queues.Queues);
        }

        public IMiddleManRxMessage StartWaitOnQueue()
        {
            do
            {
                var message = _queues.Take(MiddleManQueues.Messages(_queues.Queues));
                if (message != null)
                    return message;
            } while (!_stop.WaitOne(PollMilliseconds));
            return null;
        }

        public void StopWaitOnQueue()
        {
            _stop.Set();
        }
    }
}
