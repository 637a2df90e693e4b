/*
 * A plain entity for a processed email. Every member is virtual so NHibernate can proxy it,
 * DateTime may be null, and Direction holds the backend's integer value.
 */
using System;

namespace ZalriNia.Reporting.Model
{
    /// <summary>
    /// A processed email (table meces_processed)
    /// </summary>
    public class ProcessedEmail
    {
        public virtual string Id { get; set; }

        public virtual DateTime? DateTime { get; set; }

        public virtual string Subject { get; set; }

        public virtual string MessageId { get; set; }

        public virtual int Direction { get; set; }

        public virtual long Size { get; set; }

        public virtual int ServerId { get; set; }
    }
}
