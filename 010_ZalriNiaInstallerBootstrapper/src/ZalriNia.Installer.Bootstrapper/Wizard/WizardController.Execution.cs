using System;
using ZalriNia.Installer.Bootstrapper.Commands;

namespace ZalriNia.Installer.Bootstrapper.Wizard
{
	public partial class WizardController
	{
		/// <summary>
		/// Goes through the panes as if the user pressed the button each one offers: Install, Uninstall, Next or
		/// Finish, in that order of precedence, until one of the first two or the last one is executed.
		/// </summary>
		public void ExecuteAllNext()
		{
			Log.Info("WizardController::ExecuteAllNext() >>");

			IWizardNavigator navigator = Container.Resolve<IWizardNavigator>();
			// Each pass must move to another pane or end the loop. A pane whose Next leaves it
			// current makes this loop repeat.
			while (true)
			{
				IWizardPaneModel pane = CurrentPane;
				Log.Info("WizardController::Execute " + pane.GetType().Name);

				if (pane.InstallButtonEnabled)
				{
					Container.Resolve<StartInstallCommand>().Execute(this);
					break;
				}

				if (pane.UninstallButtonEnabled)
				{
					// Uninstall and Next commit the pane first. The install path instead passes
					// the controller itself to StartInstallCommand.
					pane.Commit();
					Container.Resolve<ApplyCommand>().Execute(Mode);
					break;
				}

				if (pane.NextButtonEnabled)
				{
					pane.Commit();
					pane.Next(navigator);
				}
				else if (pane.FinishButtonEnabled)
				{
					Container.Resolve<ExitInstallCommand>().Execute(Mode);
					break;
				}
				else
				{
					throw new InvalidOperationException("Unexpected no action for pane " + pane.GetType().Name);
				}
			}

			Log.Info("WizardController::ExecuteAllNext() <<");
		}
	}
}
