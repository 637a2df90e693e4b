/*
 * Code-behind for a wizard pane that holds no logic of its own; the constructor only builds the
 * content defined in its XAML.
 */
using System.Windows.Controls;
using ZalriNia.Installer.Bootstrapper.Wizard;


namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.Views.Panes
{
    /// <summary>
    /// Interaction logic for SetupCancelledPane.xaml
    /// </summary>
    public partial class SetupCancelledPane : WizardPane
    {
        public SetupCancelledPane()
        {
            InitializeComponent();
        }
    }
}
