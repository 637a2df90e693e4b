/*
 * View model of the installer window. The current wizard pane is changed only through LoadPane,
 * the IWizardPaneHost member, and the CurrentPane change notification lets the bound view swap its
 * content. The controller and the button commands are set from outside as properties, and this
 * class only exposes them.
 */
using ZalriNia.Installer.Bootstrapper.Commands;
using ZalriNia.Installer.Bootstrapper.OutlookPlugin.Utils.Commands;
using ZalriNia.Installer.Bootstrapper.Ux.ViewModelling;
using ZalriNia.Installer.Bootstrapper.Wizard;

namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.ViewModels
{
    /// <summary>
    /// The installer window: hosts the current wizard pane and the commands of its buttons.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase<MainWindowViewModel>, IWizardPaneHost
    {
        private IWizardPaneModel _currentPane;

        public IWizardController Wizard { get; set; }

        public NextWizardPaneCommand NextCommand { get; set; }
        public PreviousWizardPaneCommand BackCommand { get; set; }
        public CustomStartInstallCommand InstallCommand { get; set; }
        public ExitInstallCommand ExitCommand { get; set; }

        public IWizardPaneModel CurrentPane
        {
            get { return _currentPane; }
            // A private setter, so panes change only through LoadPane.
            private set
            {
                _currentPane = value;
                OnPropertyChanged(x => x.CurrentPane);
            }
        }

        public void LoadPane(IWizardPaneModel pane)
        {
            CurrentPane = pane;
        }
    }
}
