using ZalriNia.Installer.Bootstrapper.OutlookPlugin.Utils.Commands;
using ZalriNia.Installer.Bootstrapper.Wizard.StandardModels;

namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.ViewModels
{
    /// <summary>
    /// Shown when the user cancelled the installation; its link opens the log.
    /// </summary>
    public class SetupCancelledViewModel : ApplyCompleteViewModel<SetupCancelledViewModel>
    {
        public LaunchFailureLogsCommand ShowLogCommand { get; set; }
    }
}
