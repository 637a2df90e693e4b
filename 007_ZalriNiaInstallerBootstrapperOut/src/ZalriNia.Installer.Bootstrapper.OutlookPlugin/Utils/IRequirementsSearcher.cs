namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.Utils
{
    public interface IRequirementsSearcher
    {
        /// <summary>
        /// Outlook must be closed while the plug-in is installed or removed.
        /// </summary>
        bool IsOutlookRunning();
    }
}
