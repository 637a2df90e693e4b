using ZalriNia.Installer.Bootstrapper.Wizard;

namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.ViewModels
{
    /// <summary>
    /// First pane of the removal: its Uninstall button removes the plug-in.
    /// </summary>
    public class UninstallConfirmationViewModel : WizardPaneModel<UninstallConfirmationViewModel>
    {
        public UninstallConfirmationViewModel()
        {
            NavigationButtonsEnabled = false;
            NextButtonHidden = true;
            BackButtonHidden = true;
            UninstallButtonEnabled = true;
        }

        public override void Next(IWizardNavigator navigator)
        {
        }
    }
}
