/*
 * A WPF user control with no logic of its own. Construction only runs InitializeComponent, which
 * builds the content its XAML declares.
 */
using System.Windows.Controls;


namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.Views.Panes
{
    /// <summary>
    /// Interaction logic for StandardUserErrorPane.xaml
    /// </summary>
    public partial class StandardUserErrorPane : UserControl
    {
        public StandardUserErrorPane()
        {
            InitializeComponent();
        }
    }
}
