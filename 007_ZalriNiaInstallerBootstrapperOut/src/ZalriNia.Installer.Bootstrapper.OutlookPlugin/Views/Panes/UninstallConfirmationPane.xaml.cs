/*
 * A WPF user control whose constructor only loads the layout declared in its XAML through
 * InitializeComponent.
 */
using System.Windows.Controls;


namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.Views.Panes
{
    /// <summary>
    /// Interaction logic for UninstallConfirmationPane.xaml
    /// </summary>
    public partial class UninstallConfirmationPane : UserControl
    {
        public UninstallConfirmationPane()
        {
            InitializeComponent();
        }
    }
}
