/*
 * Code-behind for a WPF user control that only loads its paired XAML layout.
 */
using System.Windows.Controls;


namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.Views.Panes
{
    /// <summary>
    /// Interaction logic for SetupFailedPane.xaml
    /// </summary>
    public partial class SetupFailedPane : UserControl
    {
        public SetupFailedPane()
        {
            // Builds the content from markup; elements named in the XAML are null until then.
            InitializeComponent();
        }
    }
}
