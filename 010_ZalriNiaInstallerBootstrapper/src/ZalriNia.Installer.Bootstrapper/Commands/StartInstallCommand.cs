/*
 * Starts the install or uninstall: it commits the active pane, then asks the installer core to
 * plan the action matching the wizard's mode. CanExecute is false while the current pane fails
 * validation, and it is re-evaluated after each pane change, for which the constructor registers.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using ZalriNia.Installer.Bootstrapper.Ux;
using ZalriNia.Installer.Bootstrapper.Wizard;

namespace ZalriNia.Installer.Bootstrapper.Commands
{
  public class StartInstallCommand : BaseCommand<IWizardController>, IPaneChangedNotification
  {
    public IWizardController Controller { get; set; }

    public StartInstallCommand()
    {
      WizardController.RegisterForPaneChangeNotifications(this);
    }

    public IInstallerCore InstallerCore { get; set; }

    public override void Execute(IWizardController parameter)
    {
      var activePane = Controller.CurrentPane;
      Log.Info("Committing [{0}]", activePane);
      activePane.Commit();

      var action = LaunchAction.Install;
      // Any mode other than Install plans an uninstall.
      if (parameter.Mode == InstallerMode.Install)
      {
        action = LaunchAction.Install;
      }
      else
      {
        action = LaunchAction.Uninstall;
      }

      Log.Info("Invoking install action: {0}", action);
      InstallerCore.Plan(action);
    }

    public override bool CanExecute(IWizardController parameter)
    {
      var activePane = Controller.CurrentPane;
      // A null current pane does not block execution.
      if ((activePane != null) && (!activePane.Validated()))
      {
        return false;
      }
      return true;
    }

    public void PaneChanged()
    {
      InvokeCanExecuteChanged();
    }
  }
}
