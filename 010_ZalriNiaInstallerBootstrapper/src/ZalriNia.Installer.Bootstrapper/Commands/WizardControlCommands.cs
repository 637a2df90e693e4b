/*
 * Back and Next wizard navigation commands share a base that registers each instance for
 * pane-change notifications and re-raises CanExecuteChanged so bound buttons refresh. Back is
 * enabled when the controller reports a previous pane. Next commits the current pane and lets that
 * pane pick the following one through the navigator.
 */
using ZalriNia.Installer.Bootstrapper.Ux;
using ZalriNia.Installer.Bootstrapper.Wizard;

namespace ZalriNia.Installer.Bootstrapper.Commands
{
  public abstract class BaseWizardControlCommand : BaseCommand, IPaneChangedNotification
  {
    public IWizardNavigator Navigator { get; set; }
    public IWizardController Controller { get; set; }

    protected BaseWizardControlCommand()
    {
      WizardController.RegisterForPaneChangeNotifications(this);
    }

    public void PaneChanged()
    {
      InvokeCanExecuteChanged();
    }
  }

  public class PreviousWizardPaneCommand : BaseWizardControlCommand
  {    
    public override void Execute()
    {
      // tell controller to go to previous pane
      Controller.SwitchPreviousPane();
    }

    public override bool CanExecute()
    {
      return Controller.CheckPreviousPane() != null;
    }  
  }

  public class NextWizardPaneCommand : BaseWizardControlCommand
  {    
    public override void Execute()
    {      
      var currentPane = Controller.CurrentPane;

      // assume current pane must be committed
      Log.Info("Committing [{0}]", currentPane);
      currentPane.Commit();

      // let current pane logic handle pane transition
      Log.Info("Loading next pane ...");
      currentPane.Next(Navigator);
    }

    public override bool CanExecute()
    {      
      var activePane = Controller.CurrentPane;
      // A null current pane counts as valid; otherwise Next waits for the pane's own validation.
      if ((activePane != null) && (!activePane.Validated()))
      {
        return false;
      }
      return true;
    }    
  }
}
