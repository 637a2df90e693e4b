namespace MEC.Configuration.Base.ContentFilteringRules
{
    /// <summary>
    /// An archive left out of a decompression engine rule. The rule's display name names the rule in a transfer.
    /// </summary>
    public class DEExclusion
    {
        public virtual int ID { get; set; }
        public virtual string Entry { get; set; }
        public virtual string ParentID { get; set; }
        public virtual string RuleDisplayName { get; set; }
    }
}
