/*
 * The surface that displays panes, holding a settable reference back to its wizard controller.
 */
namespace ZalriNia.Installer.Bootstrapper.Wizard
{
    public interface IWizardPaneHost
    {
        IWizardController Wizard { get; set; }

        void LoadPane(IWizardPaneModel pane);
    }
}
