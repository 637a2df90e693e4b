/*
 * Code-behind for a WPF user control; it carries no state and defers everything to its XAML.
 */
using System.Windows.Controls;


namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.Views.Panes
{
    /// <summary>
    /// Interaction logic for UninstallCompletePane.xaml
    /// </summary>
    public partial class UninstallCompletePane : UserControl
    {
        public UninstallCompletePane()
        {
            // Loads and connects the XAML-defined content before the control is displayed.
            InitializeComponent();
        }
    }
}
