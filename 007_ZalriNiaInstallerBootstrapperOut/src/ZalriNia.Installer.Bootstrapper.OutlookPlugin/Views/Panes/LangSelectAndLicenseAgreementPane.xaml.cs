/*
 * Code-behind for a WPF user control: the class only exists to load its paired XAML layout.
 */
using System.Windows.Controls;


namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.Views.Panes
{
    /// <summary>
    /// Interaction logic for LangSelectAndLicenseAgreementPane.xaml
    /// </summary>
    public partial class LangSelectAndLicenseAgreementPane : UserControl
    {
        public LangSelectAndLicenseAgreementPane()
        {
            // Parses and attaches the XAML content, wiring any named elements and handlers it
            // declares.
            InitializeComponent();
        }
    }
}
