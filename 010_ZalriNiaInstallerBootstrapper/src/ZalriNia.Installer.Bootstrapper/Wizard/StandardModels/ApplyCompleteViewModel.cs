/*
 * Base and default model for the final pane. Only Finish is enabled, Next and Back are hidden and
 * disabled, and Next does nothing, so the silent loop ends here by running the exit command. The
 * result flags are plain auto-properties that raise no change events.
 */
namespace ZalriNia.Installer.Bootstrapper.Wizard.StandardModels
{
	public abstract class ApplyCompleteViewModel<TViewModel> :
		WizardPaneModel<TViewModel>,
		IApplyCompleteViewModel, IApplyComplete

		where TViewModel : IWizardPaneModel
	{
		/// <summary>
		/// Leaves the current pane in place; leaving the wizard goes through Finish instead.
		/// </summary>
		public override void Next(IWizardNavigator navigator)
		{
		}

		protected ApplyCompleteViewModel()
		{
			// Defaults
			IsMaintenance = false;
			IsUninstall = false;
			IsInstall = false;

			NextButtonHidden = true;
			BackButtonHidden = true;

			NavigationButtonsEnabled = false;
			UninstallButtonEnabled = false;
			InstallButtonEnabled = false;
			FinishButtonEnabled = true;
		}

		// IApplyComplete

		public bool Successful
		{
			get; set;
		}

		public bool RestartNeeded
		{
			get; set;
		}

		public bool IsUninstall
		{
			get; set;
		}

		public bool IsInstall
		{
			get; set;
		}

		public bool IsMaintenance
		{
			get; set;
		}
	}

	[PaneOptions("PID_Complete", PaneType.SetupComplete)]
	public sealed class ApplyCompleteViewModel : ApplyCompleteViewModel<ApplyCompleteViewModel>
	{
	}
}
