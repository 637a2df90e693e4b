namespace MEC.Configuration.Base.ContentFilteringRules
{
    /// <summary>
    /// A word list entry searched in the subject by a keyword filtering rule. The rule's display name names the rule in a transfer.
    /// </summary>
    public class CCSubject
    {
        public virtual int ID { get; set; }
        public virtual string ParentID { get; set; }
        public virtual string Words { get; set; }
        public virtual int Operand { get; set; }
        public virtual int Index { get; set; }
        public virtual string RuleDisplayName { get; set; }
    }
}
