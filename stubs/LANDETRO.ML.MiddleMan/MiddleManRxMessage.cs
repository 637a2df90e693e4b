// Stands in for a message received from the MiddleMan queue: its properties and its receive transaction.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LANDETRO.ML.MiddleMan
{
    public class MiddleManRxMessage : IMiddleManRxMessage, IMiddleManPropertyBag, IMiddleManPropertyBagEnum
    {
        private readonly MiddleManQueues _queues;
        private readonly string _file;
        private readonly Dictionary<string, object> _properties;
        private IEnumerator<KeyValuePair<string, object>> _walk;

        internal MiddleManRxMessage(MiddleManQueues queues, string file, Dictionary<string, object> properties)
        {
            _queues = queues;
            _file = file;
            _properties = properties;
        }

        public void ReceiveTransBegin()
        {
            _queues.Log("receive " + Path.GetFileName(_file));
        }

        public void ReceiveTransCommit()
        {
            File.Delete(_file);
            _queues.Log("commit " + Path.GetFileName(_file));
        }

        /// <summary>Puts the message, with the properties written to it, in the recovery queue (back in its queue if recovery is off).</summary>
        public void ReceiveTransAbort(MIDDLEMAN_SEND_REASON reason)
        {
            var queue = _queues.RecoveryEnabled ? _queues.RecoveryQueue : Path.GetDirectoryName(_file);
            var target = Path.Combine(queue, Path.GetFileNameWithoutExtension(_file) + MiddleManQueues.MessageExtension);
            MiddleManQueues.Save(target, _properties, reason);
            File.Delete(_file);
            _queues.Log("abort " + Path.GetFileName(_file) + " (" + reason + ") to " + Path.GetFileName(queue));
        }

        public void Write(string pszPropName, ref object pVar)
        {
            _properties[pszPropName] = pVar;
        }

        public void Reset()
        {
            _walk = null;
        }

        public bool Next(out string pszPropName, out object pVar)
        {
            if (_walk == null)
                _walk = _properties.ToList().GetEnumerator();
            var more = _walk.MoveNext();
            pszPropName = more ? _walk.Current.Key : null;
            pVar = more ? _walk.Current.Value : null;
            return more;
        }
    }
}
