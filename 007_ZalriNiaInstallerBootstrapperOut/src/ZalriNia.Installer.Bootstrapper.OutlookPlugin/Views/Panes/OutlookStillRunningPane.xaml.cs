/*
 * Code-behind for a WPF user control; all visible content and bindings are declared in its XAML.
 */
using System.Windows.Controls;


namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.Views.Panes
{
    /// <summary>
    /// Interaction logic for OutlookStillRunningPane.xaml
    /// </summary>
    public partial class OutlookStillRunningPane : UserControl
    {
        public OutlookStillRunningPane()
        {
            // Connects the XAML-declared tree to this instance so named elements become usable.
            InitializeComponent();
        }
    }
}
