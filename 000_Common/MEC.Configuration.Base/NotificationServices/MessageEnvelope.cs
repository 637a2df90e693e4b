using System;
using System.Collections.Generic;

namespace MEC.NotificationServices
{
    /// <summary>The SMTP envelope of a message: who sends it and who receives it.</summary>
    [Serializable]
    public class MessageEnvelope
    {
        private readonly List<string> _recipients = new List<string>();

        public string Sender { get; set; }

        public IList<string> Recipients
        {
            get { return _recipients.AsReadOnly(); }
        }

        public void AddRecipient(string recipient)
        {
            _recipients.Add(recipient);
        }
    }
}
