using System;

namespace MEC.Configuration.Base.ContentFilteringRules
{
    /// <summary>
    /// A decompression engine rule: the limits on archives, and the action taken.
    /// No caller sets the id, so a new rule makes one.
    /// </summary>
    public class DecompressionEngine
    {
        public DecompressionEngine()
        {
            ID = Guid.NewGuid().ToString();
        }

        public virtual string ID { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual bool Enabled { get; set; }
        public virtual int MaxCompressFiles { get; set; }
        public virtual int MaxRecursion { get; set; }
        public virtual int MaxArchiveSize { get; set; }
        public virtual bool EnableExclusions { get; set; }
        public virtual int ActionType { get; set; }
        public virtual bool NotifyUser { get; set; }
        public virtual bool NotifyManager { get; set; }
        public virtual bool Log { get; set; }
        public virtual string LogFile { get; set; }
        public virtual string MoveToFolder { get; set; }
        public virtual bool Block { get; set; }
        public virtual bool AutoSanitize { get; set; }
    }
}
