/*
 * Reports Outlook as running when any process on this machine is named OUTLOOK, matched without
 * the .exe extension.
 */
using System.Diagnostics;

namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.Utils
{
    public class RequirementsSearcher : IRequirementsSearcher
    {
        public bool IsOutlookRunning()
        {
            return Process.GetProcessesByName("OUTLOOK").Length > 0;
        }
    }
}
