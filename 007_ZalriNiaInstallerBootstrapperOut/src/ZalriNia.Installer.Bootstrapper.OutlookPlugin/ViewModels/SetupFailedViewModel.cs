using ZalriNia.Installer.Bootstrapper.OutlookPlugin.Utils.Commands;
using ZalriNia.Installer.Bootstrapper.Wizard.StandardModels;

namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.ViewModels
{
    /// <summary>
    /// Shown when the installation or removal failed; its link opens the log.
    /// </summary>
    public class SetupFailedViewModel : ApplyCompleteViewModel<SetupFailedViewModel>
    {
        public LaunchFailureLogsCommand ShowLogCommand { get; set; }
    }
}
