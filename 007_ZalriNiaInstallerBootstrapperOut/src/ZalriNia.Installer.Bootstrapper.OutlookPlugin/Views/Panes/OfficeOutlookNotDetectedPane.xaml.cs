/*
 * Code-behind for a WPF user control with no behavior of its own beyond its XAML layout.
 */
using System.Windows.Controls;


namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.Views.Panes
{
    /// <summary>
    /// Interaction logic for OfficeOutlookNotDetectedPane.xaml
    /// </summary>
    public partial class OfficeOutlookNotDetectedPane : UserControl
    {
        public OfficeOutlookNotDetectedPane()
        {
            // Loads the paired XAML; without this call the control renders as an empty pane.
            InitializeComponent();
        }
    }
}
