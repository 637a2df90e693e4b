namespace MEC.Configuration.Base.ContentFilteringRules
{
    /// <summary>
    /// An attachment name or type blocked by an attachment filtering rule. The rule's display name names the rule in a transfer.
    /// </summary>
    public class AFAttachment
    {
        public virtual int ID { get; set; }
        public virtual string Item { get; set; }
        public virtual string RuleDisplayName { get; set; }
    }
}
