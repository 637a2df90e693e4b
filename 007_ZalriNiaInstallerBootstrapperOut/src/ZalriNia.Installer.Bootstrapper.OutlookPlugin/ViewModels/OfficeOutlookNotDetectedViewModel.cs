using ZalriNia.Installer.Bootstrapper.Wizard;

namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.ViewModels
{
    /// <summary>
    /// First pane when Outlook is not installed: the plug-in can't be installed, the wizard only finishes.
    /// </summary>
    public class OfficeOutlookNotDetectedViewModel : WizardPaneModel<OfficeOutlookNotDetectedViewModel>
    {
        public OfficeOutlookNotDetectedViewModel()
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
