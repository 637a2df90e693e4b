/*
 * Passed to a pane's Next method so that pane can pick its successor by type; NavigateTo returns
 * the new pane instance.
 */
namespace ZalriNia.Installer.Bootstrapper.Wizard
{
    public interface IWizardNavigator
    {
        TWizardPane NavigateTo<TWizardPane>() where TWizardPane : IWizardPaneModel, new();
    }
}
