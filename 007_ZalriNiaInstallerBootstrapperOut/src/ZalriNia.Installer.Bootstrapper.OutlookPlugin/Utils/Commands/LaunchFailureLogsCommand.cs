/*
 * Hands the log path to the shell, which opens the file with the program associated with its type.
 */
using System.Diagnostics;
using ZalriNia.Installer.Bootstrapper.Ux;

namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.Utils.Commands
{
    /// <summary>
    /// Opens the log of this run (the engine's WixBundleLog).
    /// </summary>
    public class LaunchFailureLogsCommand : BaseCommand
    {
        public IInstallerCore Installer { get; set; }

        public override void Execute()
        {
            var log = Installer.GetStringVariable("WixBundleLog");
            Log.Info("Opening log [{0}]", log);
            // An unset or empty variable opens nothing, but the path is still logged first.
            if (!string.IsNullOrEmpty(log))
            {
                Process.Start(log);
            }
        }
    }
}
