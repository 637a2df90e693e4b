/*
 * Handles leaving the installer: it can ask for confirmation with a localized Yes/No warning, then
 * commits the current wizard pane and either cancels or quits the installer core. The choice comes
 * from the current pane's metadata, read through the container's pane factory: only the progress
 * pane flagged as part of the install sequence cancels, and everything else quits, including a
 * missing factory, missing metadata or any exception. When the argument is a CancelEventArgs, its
 * Cancel flag tells the caller whether the exit went ahead.
 */
using System;
using System.ComponentModel;

using System.Windows.Forms;

using ZalriNia.Installer.Bootstrapper.Ux;
using ZalriNia.Installer.Bootstrapper.Wizard;
using ZalriNia.Utilities.Composition;
using IContainer = ZalriNia.Utilities.Composition.IContainer;
using ZalriNia.Utilities.WPF.Localization;

namespace ZalriNia.Installer.Bootstrapper.Commands
{
  public class ExitInstallCommand : BaseCommand<object>
  {
    #region Exit Types

    private enum ExitType
    {
      Quit,
      Cancel
    }

    #endregion

    public ExitInstallCommand()
    {
      ExitCode = 0;
      ShowWarning = false;
    }

    public IInstallerCore InstallerCore { get; set; }
    public IWizardController Controller { get; set; }
    public IContainer Container { get; set; }

    public override void Execute(object o)
    {
      // Any other argument type, including null, still runs the exit and just skips setting the
      // Cancel flag.
      var e = o as CancelEventArgs;
      
      // assume yes
      var response = DialogResult.Yes;

      var dict = LocalizationCore.GetCurrentDictionary();
      var mbMessage = dict.Translate("ExitInstallCommand", "WarningMessage");
      // Missing translations fall back to built-in text marked with asterisks.
      if (string.IsNullOrEmpty(mbMessage))
        mbMessage = "**Are you sure you want to cancel setup?";

      var mbTitle = dict.Translate("ExitInstallCommand", "WarningTitle");
      if (string.IsNullOrEmpty(mbTitle))
        mbTitle = "**Cancel Setup";

      if (ShowWarning)
      {
        var yes = dict.Translate("CommonStrings", "Yes");
        var no = dict.Translate("CommonStrings", "No");
        MessageBoxManager.Yes = string.IsNullOrEmpty(yes) ? "** Yes" : yes;
        MessageBoxManager.No = string.IsNullOrEmpty(no) ? "** No" : no;
        MessageBoxManager.Register();

        response = MessageBox.Show(mbMessage, mbTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        MessageBoxManager.Unregister();
      }

      if (response == DialogResult.Yes)
      {
        // attempt to commit current pane before anything else
        Controller.CurrentPane.Commit();

        switch (DetermineExitType())
        {
          case ExitType.Cancel:
           Log.Info("Cancelling installation");
            
            // invoke cancel on installer core
            InstallerCore.Cancel();
            break;
          case ExitType.Quit:
            Log.Info("Quitting installation");
            InstallerCore.Quit(ExitCode);
            break;
        }
        if (e != null)
          e.Cancel = false;
      }
      else
      {
        // A No answer sets Cancel to true so the caller aborts whatever raised the event.
        if (e != null)
          e.Cancel = true;
      }
    }

    private ExitType DetermineExitType()
    {
      try
      {
        Log.Info("Getting IWizardPaneFactory...");
        var paneFactory = Container.Resolve<IWizardPaneFactory>();

          if (paneFactory == null)
            return ExitType.Quit;

        Log.Info("Getting pane metadata...");
        var metadata = paneFactory.GetPaneMetadata(Controller.CurrentPane.GetType());
        if (metadata == null)
          return ExitType.Quit;

        Log.Info("metadata.Id = {0}, metadata.Category = {1}, metadata.Type = [{2}], metadata.ViewModelType = {3}",
                  metadata.Id, metadata.Category, metadata.Type.ToString("G"), metadata.ViewModelType.Name);

        Log.Info("metadata.Type.HasFlag(PaneType.InstallSequence) = {0}", metadata.Type.HasFlag(PaneType.InstallSequence));
        // Example: Id "PID_Progress" with a Type that includes InstallSequence gives Cancel; the
        // same Id without that flag, or any other or blank Id, gives Quit.
        return String.IsNullOrWhiteSpace(metadata.Id) || (metadata.Id != "PID_Progress") || !metadata.Type.HasFlag(PaneType.InstallSequence) ? ExitType.Quit : ExitType.Cancel;
      }
      catch (Exception)
      {
        return ExitType.Quit;
      }
    }

    /// <summary>
    /// ExitCode is passed only to InstallerCore.Quit; the Cancel path ignores it.
    /// </summary>
    public int ExitCode { get; set; }
    public bool ShowWarning { get; set; }
  }
}
