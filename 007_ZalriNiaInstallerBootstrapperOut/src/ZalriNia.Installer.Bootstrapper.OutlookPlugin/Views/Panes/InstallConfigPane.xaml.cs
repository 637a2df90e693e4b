/*
 * Code-behind for a WPF user control whose whole layout lives in its paired XAML markup.
 */
using System.Windows.Controls;


namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.Views.Panes
{
    /// <summary>
    /// Interaction logic for InstallConfigPane.xaml
    /// </summary>
    public partial class InstallConfigPane : UserControl
    {
        public InstallConfigPane()
        {
            // Loads that markup into the control; constructing it any other way leaves it empty.
            InitializeComponent();
        }
    }
}
