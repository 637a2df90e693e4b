namespace MEC.Configuration.Base.ContentFilteringRules
{
    /// <summary>
    /// An attachment extension searched by a keyword filtering rule. The rule's display name names the rule in a transfer.
    /// </summary>
    public class CCAttachment
    {
        /// <summary>
        /// All properties are virtual, so a subclass or runtime proxy can override them.
        /// </summary>
        public virtual int ID { get; set; }
        public virtual string Extension { get; set; }
        public virtual string RuleDisplayName { get; set; }
    }
}
