/*
 * Turns a chosen installer mode into a bootstrapper plan request, and enables that request only
 * when the current wizard pane passes validation. Execute picks a launch action and hands it to
 * InstallerCore.Plan. PaneChanged re-raises CanExecuteChanged so bound controls query CanExecute
 * again.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using ZalriNia.Installer.Bootstrapper.Ux;
using ZalriNia.Installer.Bootstrapper.Wizard;

namespace ZalriNia.Installer.Bootstrapper.Commands
{
  public class ApplyCommand : BaseCommand<InstallerMode>, IPaneChangedNotification
  {
    public IWizardController Controller { get; set; }
    public IInstallerCore InstallerCore { get; set; }

    public override void Execute(InstallerMode parameter)
    {
      Log.Info("ApplyComand::Execute() >> {0}", parameter);
      LaunchAction action = LaunchAction.Install;
      // Only Install plans an install; every other mode plans an uninstall.
      if (parameter == InstallerMode.Install)
      {
        action = LaunchAction.Install;
      }
      else
      {
        action = LaunchAction.Uninstall;
      }

      InstallerCore.Plan(action);
      Log.Info("ApplyComand::Execute() << ");
    }

    public override bool CanExecute(InstallerMode parameter)
    {
      var activePane = Controller.CurrentPane;
      // With no current pane the command stays enabled.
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
