namespace ZalriNia.Reporting
{
    /// <summary>
    /// Interface describing the information about a threat detected by an antispam plugin
    /// </summary>
    public interface IThreatInfo
    {
        /// <summary>
        /// Gets or sets the reason why this message was blocked
        /// </summary>
        string BlockReason { get; set; }

        /// <summary>
        /// Gets or sets whether this message is the principal threat detected
        /// </summary>
        bool IsTopThreat { get; set; }

        /// <summary>
        /// Gets or sets the native plugin ID
        /// </summary>
        int NativePluginId { get; set; }
    }
}
