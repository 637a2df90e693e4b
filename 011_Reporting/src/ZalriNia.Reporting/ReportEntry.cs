using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalriNia.Reporting
{

    /// <summary>
    /// Specifies the antispam plugin id.
    /// </summary>
    public enum ReportingAntispamPluginId
    {
        Unknown = 0,
        Blacklist = 1,
        Whitelist = 1,
        HeaderChecking = 2,
        KeywordChecking = 3,
        Bayesian = 4,
        Dnsbl = 5,
        Spf = 6,
        /// <summary>
        /// Specifies the Directory Harvesting module
        /// </summary>
        DirectoryHarvesting = 7,
        Surbl = 8,
        /// <summary>
        /// Specifies New Senders
        /// </summary>
        NewSenders = 9,
        Purbl = 10,
        Spamrazer = 11,
        /// <summary>
        /// Specifies the greylisting module
        /// </summary>
        Greylisting = 12,
        Antispoofing = 13,

        /// <summary>
        /// Specifies the personal blocklist
        /// </summary>
        PersonalBlocklist = 14,
        /// <summary>
        /// Specifies the personal whitelist
        /// </summary>
        PersonalWhitelist = 15,
        /// <summary>
        /// Specifies the IP blocklist
        /// </summary>
        IpBlocklist = 16,
    }

    /// <summary>
    /// Report email entry
    /// </summary>
    public class ReportEntry
    {
        string _subject;
        string _messageId;
        /// <summary>
        /// ServerName defaults to this machine's host name. WriteEntry lowercases it before lookup.
        /// </summary>
        public ReportEntry()
        {
            Recipients = new List<ReportingEmailAddress>();
            Threats = new ThreatInfoCollection();
            ServerName = System.Net.Dns.GetHostName(); // the server that processed the email: this one
        }

        /// <summary>
        /// Gets or sets the unique reporting entry Id
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the email subject
        /// </summary>
        public string Subject
        {
            get { return _subject;  }
            set
            {
                // Keeps at most 254 characters, so a 300-character subject is stored as its first
                // 254. Null stays null.
                _subject = value == null ? null : value.Substring(0, Math.Min(254, value.Length)); // Ensure value is lass than 255 chars
            }
        }

        /// <summary>
        /// Gets or sets the email message ID
        /// </summary>
        public string MessageId
        {
            get { return _messageId; }
            set
            {
                // Same 254-character cap as Subject. A null value throws here, because Substring
                // is called on it.
                _messageId = value.Substring(0, Math.Min(254, value.Length));
            }
        }

        /// <summary>
        /// Gets or sets the email message direction
        /// </summary>
        public MessageDirection Direction { get; set; }

        /// <summary>
        /// Gets or sets the email size in bytes
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// Gets or sets the scanning date
        /// </summary>
        public DateTime ScanDateTime { get; set; }

        /// <summary>
        /// Gets or sets the email sender
        /// </summary>
        public ReportingEmailAddress Sender { get; set; }

        /// <summary>
        /// Gets the email recipients
        /// </summary>
        public ICollection<ReportingEmailAddress> Recipients { get; private set; }

        /// <summary>
        /// Gets or sets the name of the server that processed the email
        /// </summary>
        public string ServerName { get; set; }

        /// <summary>
        /// Gets the list of threats detected on this message
        /// </summary>
        public ICollection<IThreatInfo> Threats { get; private set; }
    }

    /// <summary>
    /// Custom collection containing IThreatInfo items
    /// </summary>
    public class ThreatInfoCollection : System.Collections.CollectionBase,
                                        ICollection<IThreatInfo>
    {
        #region List implementation
        /// <summary>
        /// Adds nothing if an equal item is already present, so the collection never holds
        /// duplicates.
        /// </summary>
        public void Add(IThreatInfo item)
        {
            if (!List.Contains(item))
                List.Add(item);
        }

        public bool Contains(IThreatInfo item)
        {
            return List.Contains(item);
        }

        public void CopyTo(IThreatInfo[] array, int arrayIndex)
        {
            List.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Remove item from list.
        /// </summary>
        /// <param name="item"> Item to remove</param>
        /// <returns>True if item was successfully removed. False otherwise</returns>
        public bool Remove(IThreatInfo item)
        {
            // Returns false, and changes nothing, when the item is absent.
            if (List.Contains(item))
            {
                List.Remove(item);
                return true;
            }
            return false;
        }

        public bool IsReadOnly
        {
            get { return List.IsReadOnly; }
        }


        System.Collections.Generic.IEnumerator<IThreatInfo>
            System.Collections.Generic.IEnumerable<IThreatInfo>.GetEnumerator()
        {
            return new ListEnumerator(List.GetEnumerator());
        }

        /// <summary>
        /// Helper enumerator class.
        /// IEnumerator.Current returns an Object;
        /// It must return IThreatInfo
        /// </summary>
        internal class ListEnumerator : System.Collections.Generic.IEnumerator<IThreatInfo>
        {
            private readonly System.Collections.IEnumerator _enumerator;

            public ListEnumerator(System.Collections.IEnumerator enumerator)
            {
                _enumerator = enumerator;
            }

            #region IEnumerator<IThreatInfo> Members

            /// <summary>
            /// Nothing to release: the wrapped non-generic enumerator is not disposable.
            /// </summary>
            public void Dispose()
            {
            }

            public bool MoveNext()
            {
                return _enumerator.MoveNext();
            }

            public void Reset()
            {
                _enumerator.Reset();
            }

            public IThreatInfo Current
            {
                get
                {
                    // An element that is not an IThreatInfo comes back as null rather than
                    // throwing.
                    return _enumerator.Current as IThreatInfo;
                }
            }
            #endregion
            #region IEnumerator Members

            object System.Collections.IEnumerator.Current
            {
                get { return Current; }
            }
            #endregion
        }
        #endregion
    }

    /// <summary>
    /// Message direction
    /// </summary>
    public enum MessageDirection
    {
        /// <summary>
        /// Members have implicit values from Inbound = 0 to Holding = 6, so inserting a member
        /// shifts the values of those after it.
        /// </summary>
        Inbound,
        Outbound,
        Internal,
        Downloaded,
        Mixed,
        Unknown,
        Holding
    }
}
