/*
 * Navigates the interactive wizard. It creates the requested pane through the factory and marks it
 * non-silent before Setup, so the pane's property changes reach the UI. It then hands the pane to
 * the controller and raises the static pane-change notification so that subscribers can resync.
 */
using ZalriNia.Logger;

namespace ZalriNia.Installer.Bootstrapper.Wizard
{
	public class DefaultWizardNavigator : IWizardNavigator
	{
		private static readonly ILoggerEx Log = LogManager.GetLogger("WizardNavigator");

		public IWizardController Controller { get; set; }
		public IWizardPaneFactory PaneFactory { get; set; }

		public TWizardPane NavigateTo<TWizardPane>() where TWizardPane : IWizardPaneModel, new()
		{
			TWizardPane wizardPane = PaneFactory.CreatePane<TWizardPane>();
			wizardPane.IsSilent = false;

			Log.Info("Setting up [{0}] ", wizardPane);
			wizardPane.Setup();
			Log.Info("Loading pane [{0}] ", wizardPane);
			Controller.LoadPane(wizardPane);
			Log.Info("Updating UI", wizardPane);
			WizardController.NotifyPaneChange();

			return wizardPane;
		}
	}
}
