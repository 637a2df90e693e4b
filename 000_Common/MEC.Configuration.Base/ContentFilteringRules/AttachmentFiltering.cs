/*
 * Holds one attachment filtering rule as virtual properties: size and type checks, direction
 * flags, the action fields, the blocked AFAttachment entries and the RuleUsers rows. The
 * constructor sets a fresh GUID string as the ID and creates both lists empty, so Add works on
 * them at once. Both size limits start at 0 and every check flag starts at false.
 */
using System;
using System.Collections.Generic;

namespace MEC.Configuration.Base.ContentFilteringRules
{
    /// <summary>
    /// An attachment filtering rule: the attachments blocked by name, type or size, and the action taken.
    /// No caller sets the id, so a new rule makes one.
    /// </summary>
    public class AttachmentFiltering
    {
        public AttachmentFiltering()
        {
            ID = Guid.NewGuid().ToString();
            AttachmentList = new List<AFAttachment>();
            Users = new List<RuleUsers>();
        }

        public virtual string ID { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual int Priority { get; set; }
        public virtual bool Enabled { get; set; }
        public virtual bool ExcludeUsers { get; set; }
        public virtual bool ScanInternal { get; set; }
        /// <summary>
        /// The sizes are bare ints with no unit given here, and CheckSize and CheckFileTypeSize are
        /// separate flags stored beside the two limits.
        /// </summary>
        public virtual int MaxAttachmentSize { get; set; }
        public virtual int AttachmentCheckingMode { get; set; }
        public virtual bool CheckAttachEx { get; set; }
        public virtual bool CheckSize { get; set; }
        public virtual bool CheckInbound { get; set; }
        public virtual bool CheckOutbound { get; set; }
        public virtual bool ScanFtpHttp { get; set; }
        public virtual bool CheckFileTypeSize { get; set; }
        public virtual int MaxFileTypeSize { get; set; }
        public virtual bool CheckType { get; set; }
        public virtual int ActionType { get; set; }
        public virtual bool NotifyUser { get; set; }
        public virtual bool NotifyManager { get; set; }
        public virtual bool Log { get; set; }
        public virtual string LogFile { get; set; }
        public virtual string MoveToFolder { get; set; }
        public virtual bool Block { get; set; }
        public virtual bool AutoSanitize { get; set; }
        public virtual string OldDisplayName { get; set; }
        /// <summary>
        /// Rows in this list and in Users belong to the rule only by being in it, because
        /// AFAttachment has no rule ID field, just RuleDisplayName.
        /// </summary>
        public virtual IList<AFAttachment> AttachmentList { get; set; }
        public virtual IList<RuleUsers> Users { get; set; }
    }
}
