/*
 * A WPF user control with no logic of its own: the constructor only builds the layout declared in
 * its XAML.
 */
using System.Windows.Controls;


namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.Views.Panes
{
    /// <summary>
    /// Interaction logic for DestinationFolderPane.xaml
    /// </summary>
    public partial class DestinationFolderPane : UserControl
    {
        public DestinationFolderPane()
        {
            InitializeComponent();
        }
    }
}
