/*
 * A wizard pane that also exposes a settable destination folder string.
 */
namespace ZalriNia.Installer.Bootstrapper.Wizard.StandardModels
{
    public interface IDestinationFolderViewModel : IWizardPaneModel
    {
        string DestinationFolder { get; set; }
    }
}
