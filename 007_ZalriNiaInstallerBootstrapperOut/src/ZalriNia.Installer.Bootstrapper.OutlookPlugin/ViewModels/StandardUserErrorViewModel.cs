using ZalriNia.Installer.Bootstrapper.Wizard;

namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.ViewModels
{
    /// <summary>
    /// First pane when the user is neither an administrator nor a power user: the wizard only finishes.
    /// </summary>
    public class StandardUserErrorViewModel : WizardPaneModel<StandardUserErrorViewModel>
    {
        public StandardUserErrorViewModel()
        {
            NavigationButtonsEnabled = false;
            NextButtonHidden = true;
            BackButtonHidden = true;
            FinishButtonEnabled = true;
        }

        public override void Next(IWizardNavigator navigator)
        {
        }
    }
}
