/*
 * Holds one keyword filtering rule as virtual properties: where to search, the whole-word
 * switches, the direction flags, the action fields, and four child lists for attachment, body and
 * subject words and for users. The constructor sets a fresh GUID string as the ID and creates all
 * four lists empty, so a new rule can be filled without null checks. Every flag starts at false
 * and AttachmentCheckingMode at 0.
 */
using System;
using System.Collections.Generic;

namespace MEC.Configuration.Base.ContentFilteringRules
{
    /// <summary>
    /// A keyword filtering rule: the words searched in subjects, bodies and attachments, and the action taken.
    /// No caller sets the id, so a new rule makes one.
    /// </summary>
    public class ContentChecking
    {
        public ContentChecking()
        {
            ID = Guid.NewGuid().ToString();
            AttachmentList = new List<CCAttachment>();
            BodyList = new List<CCBody>();
            SubjectList = new List<CCSubject>();
            Users = new List<RuleUsers>();
        }

        public virtual string ID { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual int Priority { get; set; }
        public virtual bool Enabled { get; set; }
        public virtual bool ExcludeUsers { get; set; }
        public virtual bool ScanInternal { get; set; }
        public virtual bool Inbound { get; set; }
        public virtual bool Outbound { get; set; }
        public virtual bool ScanFtpHttp { get; set; }
        public virtual bool CheckSubject { get; set; }
        public virtual bool WholeWordSubject { get; set; }
        public virtual bool CheckBody { get; set; }
        public virtual bool WholeWord { get; set; }
        /// <summary>
        /// This is an int mode rather than a flag, unlike the Check… booleans around it, and its
        /// values are not defined in this class.
        /// </summary>
        public virtual int AttachmentCheckingMode { get; set; }
        public virtual bool CheckPGP { get; set; }
        public virtual bool CheckDisplayName { get; set; }
        public virtual int ActionType { get; set; }
        public virtual bool NotifyUser { get; set; }
        public virtual bool NotifyManager { get; set; }
        public virtual bool Log { get; set; }
        public virtual string LogFile { get; set; }
        public virtual string MoveToFolder { get; set; }
        public virtual bool Block { get; set; }
        public virtual bool AutoSanitize { get; set; }
        public virtual string OldDisplayName { get; set; }
        public virtual IList<CCAttachment> AttachmentList { get; set; }
        public virtual IList<CCBody> BodyList { get; set; }
        /// <summary>
        /// Each CCSubject entry carries ParentID, Index and Operand besides its Words, so its
        /// parent and its order go with it even outside this list.
        /// </summary>
        public virtual IList<CCSubject> SubjectList { get; set; }
        public virtual IList<RuleUsers> Users { get; set; }
    }
}
