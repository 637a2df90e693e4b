/*
 * Silent counterpart of the navigator. It marks the new pane silent before Setup, so
 * WizardPaneModel drops its property-change events, then loads the pane into the controller
 * without raising the static pane-change notification.
 */
using ZalriNia.Logger;

namespace ZalriNia.Installer.Bootstrapper.Wizard
{
	public class SilentWizardNavigator : IWizardNavigator
	{
		private static readonly ILoggerEx Log = LogManager.GetLogger("WizardNavigator");

		public IWizardController Controller { get; set; }
		public IWizardPaneFactory PaneFactory { get; set; }

		public TWizardPane NavigateTo<TWizardPane>() where TWizardPane : IWizardPaneModel, new()
		{
			TWizardPane wizardPane = PaneFactory.CreatePane<TWizardPane>();
			wizardPane.IsSilent = true;

			Log.Info("Silently setting up [{0}] ", wizardPane);
			wizardPane.Setup();
			Controller.LoadPane(wizardPane);

			return wizardPane;
		}
	}
}
