namespace MEC.Configuration.Base.ContentFilteringRules
{
    /// <summary>
    /// A user a content filtering rule applies to (or leaves out). The rule's display name names the rule in a transfer.
    /// </summary>
    public class RuleUsers
    {
        public virtual int ID { get; set; }
        public virtual string UserID { get; set; }
        public virtual string RuleType { get; set; }
        public virtual string RuleDisplayName { get; set; }
    }
}
