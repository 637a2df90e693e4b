/*
 * Looks in HKLM for Outlook's App Paths key, first in the 64-bit and then in the 32-bit registry
 * view. The first view with a non-empty path wins, and the other view is not read. The result is
 * inverted: false means Outlook was found, true means it is missing.
 */
using Microsoft.Win32;
using ZalriNia.Logger;

namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.Utils
{
    /// <summary>
    /// Finds Outlook by its App Paths registration (64- or 32-bit) and keeps its path in the OUTLOOK_PATH variable.
    /// </summary>
    public class OutlookDetection : IOutlookDetection
    {
        private static readonly ILoggerEx Log = LogManager.GetLogger("OutlookDetection");

        private const string OutlookAppPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE";

        public IInstallerCore Installer { get; set; }

        public bool DetectOutlook()
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var key = hklm.OpenSubKey(OutlookAppPath))
                {
                    // The key's default, unnamed value holds the executable path. A missing key, a
                    // non-string value or an empty string counts as not found in that view.
                    var path = key == null ? null : key.GetValue(null) as string;
                    if (!string.IsNullOrEmpty(path))
                    {
                        Log.Info("Outlook found [{0}]", path);
                        Installer.SetStringVariable("OUTLOOK_PATH", path);
                        // False means found, so a caller branching on "missing" sees Outlook as
                        // present.
                        return false;
                    }
                }
            }

            Log.Info("Outlook not found");
            return true;
        }
    }
}
