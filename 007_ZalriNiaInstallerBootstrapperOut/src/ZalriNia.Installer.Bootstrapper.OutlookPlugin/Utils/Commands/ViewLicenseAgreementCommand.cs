/*
 * Sends the wizard to the licence viewer pane, whose Back returns to the agreement pane.
 */
using ZalriNia.Installer.Bootstrapper.OutlookPlugin.ViewModels;
using ZalriNia.Installer.Bootstrapper.Ux;
using ZalriNia.Installer.Bootstrapper.Wizard;

namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin.Utils.Commands
{
    /// <summary>
    /// Shows the licence agreement.
    /// </summary>
    public class ViewLicenseAgreementCommand : BaseCommand
    {
        /// <summary>
        /// Must be set before Execute runs.
        /// </summary>
        public IWizardNavigator Navigator { get; set; }

        public override void Execute()
        {
            Navigator.NavigateTo<LicenseAgreementViewerViewModel>();
        }
    }
}
