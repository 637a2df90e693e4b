using ZalriNia.Installer.Bootstrapper.Commands;
using ZalriNia.Installer.Bootstrapper.OutlookPlugin.ViewModels;
using ZalriNia.Installer.Bootstrapper.Wizard;

namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.Utils.Commands
{
    /// <summary>
    /// Installs or removes the plug-in, once Outlook is closed: while it runs, the pane asking to close it comes instead.
    /// </summary>
    public class CustomStartInstallCommand : StartInstallCommand
    {
        public IWizardNavigator Navigator { get; set; }
        public IRequirementsSearcher Requirements { get; set; }

        public override void Execute(IWizardController parameter)
        {
            if (Requirements.IsOutlookRunning())
            {
                Log.Info("Outlook is running, asking to close it");
                Navigator.NavigateTo<OutlookStillRunningViewModel>();
                return;
            }

            base.Execute(parameter);
        }
    }
}
