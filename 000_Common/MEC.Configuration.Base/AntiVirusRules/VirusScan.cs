namespace MEC.Configuration.Base.AntiVirusRules
{
    /// <summary>
    /// The virus scanning settings.
    /// </summary>
    public class VirusScan
    {
    }
}
