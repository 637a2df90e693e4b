/*
 * A WPF user control whose code-behind holds no logic. Its constructor calls InitializeComponent
 * to load the XAML-defined layout.
 */
using System.Windows.Controls;


namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.Views.Panes
{
    /// <summary>
    /// Interaction logic for InstallProgressPane.xaml
    /// </summary>
    public partial class InstallProgressPane : UserControl
    {
        public InstallProgressPane()
        {
            InitializeComponent();
        }
    }
}
