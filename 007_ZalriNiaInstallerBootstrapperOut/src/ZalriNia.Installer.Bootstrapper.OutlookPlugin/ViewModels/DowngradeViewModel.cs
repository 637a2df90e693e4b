/*
 * A wizard pane model that offers only Finish: Next and Back are hidden, and its Next override
 * does nothing, so no further pane follows.
 */
using ZalriNia.Installer.Bootstrapper.Ux;
using ZalriNia.Installer.Bootstrapper.Wizard;


namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.ViewModels
{
    public class DowngradeViewModel : WizardPaneModel<DowngradeViewModel>
    {
        public DowngradeViewModel()
        {
            NextButtonHidden = true;
            BackButtonHidden = true;
            FinishButtonEnabled = true;
        }

        public override void Next(IWizardNavigator navigator)
        {
        }
    }
}
