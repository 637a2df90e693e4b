namespace ZalriNia.Installer.Bootstrapper.Wizard.StandardModels
{
    /// <summary>
    /// Marks the pane model that shows the progress of the installation.
    /// </summary>
    public interface IApplyProgressViewModel : IWizardPaneModel
    {
    }
}
