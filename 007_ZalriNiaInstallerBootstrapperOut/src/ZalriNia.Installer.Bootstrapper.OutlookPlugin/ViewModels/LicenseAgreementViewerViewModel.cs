using ZalriNia.Installer.Bootstrapper.Wizard;

namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.ViewModels
{
    /// <summary>
    /// Shows the licence agreement (the pane loads it); Back returns to the agreement pane.
    /// </summary>
    public class LicenseAgreementViewerViewModel : WizardPaneModel<LicenseAgreementViewerViewModel>
    {
        public LicenseAgreementViewerViewModel()
        {
            NextButtonHidden = true;
            NextButtonEnabled = false;
        }

        public override void Next(IWizardNavigator navigator)
        {
        }
    }
}
