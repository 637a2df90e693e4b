using ZalriNia.Installer.Bootstrapper.Wizard.StandardModels;

namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.ViewModels
{
    /// <summary>
    /// Shown when the plug-in has been removed.
    /// </summary>
    public class UninstallCompleteViewModel : ApplyCompleteViewModel<UninstallCompleteViewModel>
    {
    }
}
