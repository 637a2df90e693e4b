namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.Utils
{
    public interface IOutlookDetection
    {
        /// <summary>
        /// Looks for Outlook; true if it is missing.
        /// </summary>
        bool DetectOutlook();
    }
}
