namespace MEC.Configuration.Base.AdvancedEmailSecurityRules
{
    /// <summary>
    /// The trojan and executable scanner settings.
    /// </summary>
    public class Trojan
    {
        public virtual string ID { get; set; }
        public virtual bool Enabled { get; set; }
    }
}
