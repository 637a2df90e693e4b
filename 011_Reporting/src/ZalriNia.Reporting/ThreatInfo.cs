namespace ZalriNia.Reporting
{
    /// <summary>
    /// Specifies the malware plugin id (the scanning plugin's number in the threat report).
    /// </summary>
    public enum ReportingMalwarePluginId
    {
    }

    /// <summary>
    /// A threat found by an antispam plugin
    /// </summary>
    public class SpamThreatInfo : IThreatInfo
    {
        public string BlockReason { get; set; }

        public bool IsTopThreat { get; set; }

        public int NativePluginId { get; set; }

        public ReportingAntispamPluginId PluginId
        {
            get { return (ReportingAntispamPluginId)NativePluginId; }
            set { NativePluginId = (int)value; }
        }
    }

    /// <summary>
    /// A threat found by a malware plugin
    /// </summary>
    public class MalwareThreatInfo : IThreatInfo
    {
        public string BlockReason { get; set; }

        public bool IsTopThreat { get; set; }

        public int NativePluginId { get; set; }

        public ReportingMalwarePluginId PluginId
        {
            get { return (ReportingMalwarePluginId)NativePluginId; }
            set { NativePluginId = (int)value; }
        }
    }
}
