namespace MEC.Configuration.Base.AntiVirusRules
{
    /// <summary>
    /// The virus scanning settings.
    /// </summary>
    public class VirusScan
    {
        public virtual string ID { get; set; }
        public virtual bool Enabled { get; set; }
    }
}
