namespace MEC.Configuration.Base.AntiVirusRules
{
    /// <summary>
    /// The virus scan engine list settings.
    /// </summary>
    public class VirusScanList
    {
        public virtual int ID { get; set; }
        public virtual bool Enabled { get; set; }
        public virtual bool StopScanEngine { get; set; }
        public virtual int ScanThreshold { get; set; }
    }
}
