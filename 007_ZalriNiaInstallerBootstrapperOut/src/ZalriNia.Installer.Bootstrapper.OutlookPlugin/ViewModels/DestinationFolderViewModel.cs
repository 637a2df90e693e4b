/*
 * Keeps the install folder chosen on a wizard pane in step with the installer's variables. Setup
 * seeds it from "PrevInstallFolder" as stored, or else from "InstallFolder" after FormatString
 * expands it. Validated lets the wizard go on only while the folder is non-empty, and Commit
 * writes it back to "InstallFolder". The DestinationFolder setter raises a change notification so
 * a bound view stays current. Installer must be assigned before Setup or Commit run.
 */
using System.Linq;
using ZalriNia.Installer.Bootstrapper.Wizard;
using ZalriNia.Installer.Bootstrapper.Wizard.StandardModels;


namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.ViewModels
{
    public class DestinationFolderViewModel : WizardPaneModel<DestinationFolderViewModel>,IDestinationFolderViewModel
    {
        private string _installFolder;
        public IInstallerCore Installer { get; set; }

        public DestinationFolderViewModel()
        {
            NavigationButtonsEnabled = true;
            InstallButtonEnabled = true;
        }

        public override void Setup()
        {
            var path = Installer.GetStringVariable("PrevInstallFolder");

            if (!string.IsNullOrEmpty(path))
            {
                Log.Info("DestinationFolder set from previous value: '{0}'", path);
                DestinationFolder = path;
                return;
            }

            // Reached only when there is no previous folder. If this variable is also empty,
            // DestinationFolder is left as it was, and the log line below shows that value next to
            // the raw one.
            path = Installer.GetStringVariable("InstallFolder");

            if (!string.IsNullOrEmpty(path))
            {
                DestinationFolder = Installer.FormatString(path);
            }

            Log.Info("DestinationFolder set defaults: '{0}' [{1}]",
                _installFolder, path);
        }

        public override void Commit()
        {
            Installer.SetStringVariable("InstallFolder", _installFolder);
        }

        public override bool Validated()
        {
            // Only null or empty fails, so a whitespace-only path passes validation.
            if (string.IsNullOrEmpty(_installFolder))
            {
                return false;
            }

            return true;
        }

        // the last pane before the installation: its Install button goes on
        public override void Next(IWizardNavigator navigator)
        {
        }

        #region Properties
        public string DestinationFolder
        {
            get
            {
                return _installFolder;
            }
            set
            {
                _installFolder = value;
                OnPropertyChanged(x => x.DestinationFolder);
            }
        }
        #endregion
    }
}
