namespace MEC.Configuration.Base.AntiVirusRules
{
    /// <summary>
    /// The place of one virus scan engine in the scanning order.
    /// </summary>
    public class Priority
    {
        public virtual int ID { get; set; }
        public virtual string RuleId { get; set; }
        public virtual int Index { get; set; }
    }
}
