namespace MEC.QAS
{
    /// <summary>A scan plugin of the rule Rule://scanplugins/plugins: its display name and threat priority.</summary>
    public struct PLUGININFO
    {
        public string sPluginName;
        public int iPluginThreatPriority;
    }
}
