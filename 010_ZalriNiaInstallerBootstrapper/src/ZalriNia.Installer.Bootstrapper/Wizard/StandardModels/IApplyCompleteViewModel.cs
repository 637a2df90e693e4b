namespace ZalriNia.Installer.Bootstrapper.Wizard.StandardModels
{
    /// <summary>
    /// Marks the pane model shown when the installation is complete.
    /// </summary>
    public interface IApplyCompleteViewModel : IWizardPaneModel
    {
    }
}
