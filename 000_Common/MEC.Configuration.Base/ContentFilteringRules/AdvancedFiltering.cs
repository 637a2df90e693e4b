/*
 * Holds one advanced content filtering rule as a plain object of virtual properties: the match
 * settings, the parts of a message to search, the action fields and a list of RuleUsers rows. The
 * constructor gives each new instance a fresh ID and an empty Users list, so callers can add users
 * without a null check. Everything else starts at its default, so a new rule has Enabled false,
 * Priority 0 and SearchString null.
 */
using System;
using System.Collections.Generic;

namespace MEC.Configuration.Base.ContentFilteringRules
{
    /// <summary>
    /// An advanced content filtering rule: a search string matched in headers, subject, body or attachments, and the action taken.
    /// No caller sets the id, so a new rule makes one.
    /// </summary>
    public class AdvancedFiltering
    {
        public AdvancedFiltering()
        {
            // Guid.NewGuid().ToString() gives a 36-character hyphenated value that differs for
            // every instance, and an ID set afterwards simply replaces it.
            ID = Guid.NewGuid().ToString();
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
        public virtual bool CheckHeaders { get; set; }
        public virtual bool CheckSubject { get; set; }
        public virtual bool CheckBody { get; set; }
        public virtual bool CheckAttachmentName { get; set; }
        public virtual bool CheckAttachmentContent { get; set; }
        /// <summary>
        /// These are five separate flags with no rule between them in this class, so any mix of
        /// true and false can be stored.
        /// </summary>
        public virtual bool StartsWith { get; set; }
        public virtual bool EndsWith { get; set; }
        public virtual bool Contains { get; set; }
        public virtual bool MatchesExactly { get; set; }
        public virtual bool MatchesRegex { get; set; }
        public virtual string SearchString { get; set; }
        public virtual int ActionType { get; set; }
        public virtual bool NotifyUser { get; set; }
        public virtual bool NotifyManager { get; set; }
        public virtual bool Log { get; set; }
        public virtual string LogFile { get; set; }
        public virtual string MoveToFolder { get; set; }
        public virtual bool Block { get; set; }
        public virtual bool AutoSanitize { get; set; }
        public virtual string OldDisplayName { get; set; }
        public virtual IList<RuleUsers> Users { get; set; }
    }
}
