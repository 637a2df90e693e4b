namespace MEC.Configuration.Base.AdvancedEmailSecurityRules
{
    /// <summary>
    /// The trojan and executable scanner settings.
    /// </summary>
    public class Trojan
    {
    }
}
