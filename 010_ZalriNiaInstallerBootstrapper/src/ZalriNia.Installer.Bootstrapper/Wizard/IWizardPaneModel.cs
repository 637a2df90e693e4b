/*
 * View model for one wizard pane. Alongside Setup, Commit and Validated, its Next method receives
 * an IWizardNavigator to choose the following pane. The read-only flags tell the host which
 * navigation, install, uninstall, restart and finish buttons to show or enable.
 */
using ZalriNia.Installer.Bootstrapper.Ux.ViewModelling;

namespace ZalriNia.Installer.Bootstrapper.Wizard
{
    public interface IWizardPaneModel : IViewModel
    {
        void Setup();
        void Commit();

        bool Validated();

        void Next(IWizardNavigator navigator);

        bool NavigationButtonsEnabled { get; }
        bool RestartButtonEnabled { get; }
        bool FinishButtonEnabled { get; }
        bool UninstallButtonEnabled { get; }
        bool InstallButtonEnabled { get; }

        bool BackButtonHidden { get; }
        bool NextButtonHidden { get; }
        bool BackButtonEnabled { get; }
        bool NextButtonEnabled { get; }
	    /// <summary>
	    /// IsSilent is the only settable member of this interface.
	    /// </summary>
	    bool IsSilent { get; set; }
    }
}
