// Stands in for the MiddleMan recovery queue reader (COM class MiddleManRxRecovery).
using System.Collections.Generic;
using System.Linq;

namespace LANDETRO.ML.MiddleMan
{
    public class MiddleManRxRecoveryClass : IMiddleManRxRecovery
    {
        private MiddleManQueues _queues;
        private Queue<string> _pass = new Queue<string>();

        public void Init(IPropertyBag pPropertyBag)
        {
            _queues = new MiddleManQueues(pPropertyBag);
            _queues.ReturnUnfinished(new[] { _queues.RecoveryQueue });
        }

        public void Reset()
        {
            _pass = new Queue<string>(MiddleManQueues.Messages(new[] { _queues.RecoveryQueue }));
        }

        public IMiddleManRxMessage GetNext()
        {
            while (_pass.Count > 0)
            {
                var message = _queues.Take(new[] { _pass.Dequeue() });
                if (message != null)
                    return message;
            }
            return null;
        }
    }
}
