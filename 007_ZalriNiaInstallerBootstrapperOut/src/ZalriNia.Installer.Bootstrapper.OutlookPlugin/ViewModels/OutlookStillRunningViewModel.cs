using ZalriNia.Installer.Bootstrapper.Wizard;

namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.ViewModels
{
    /// <summary>
    /// Asks to close Outlook before the plug-in is installed or removed; its Install or Uninstall button tries again.
    /// </summary>
    [DoNotCache]
    public class OutlookStillRunningViewModel : WizardPaneModel<OutlookStillRunningViewModel>
    {
        public OutlookStillRunningViewModel()
        {
            NextButtonHidden = true;
            NextButtonEnabled = false;
        }

        public IWizardController Controller { get; set; }

        public override void Setup()
        {
            InstallButtonEnabled = Controller.Mode == InstallerMode.Install;
            UninstallButtonEnabled = !InstallButtonEnabled;
        }

        public override void Next(IWizardNavigator navigator)
        {
        }
    }
}
