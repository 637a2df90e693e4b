/*
 * Code-behind for a WPF user control; its layout comes from the paired XAML, and no logic is added
 * here.
 */
using System.Windows.Controls;


namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.Views.Panes
{
    /// <summary>
    /// Interaction logic for InstallCompletePane.xaml
    /// </summary>
    public partial class InstallCompletePane : UserControl
    {
        public InstallCompletePane()
        {
            // Builds the XAML-defined content; named elements stay unset until this call runs.
            InitializeComponent();
        }
    }
}
