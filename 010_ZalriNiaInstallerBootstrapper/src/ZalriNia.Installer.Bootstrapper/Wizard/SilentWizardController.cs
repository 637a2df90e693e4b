/*
 * Runs the wizard without user interaction. It keeps only the current pane and the first pane for
 * each mode. ExecuteAllNext acts on whichever button the current pane enables, committing and
 * moving forward until an install, uninstall or finish command ends the run. The section and
 * back-navigation members throw InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using ZalriNia.Installer.Bootstrapper.Commands;
using ZalriNia.Logger;
using ZalriNia.Utilities.Composition;

namespace ZalriNia.Installer.Bootstrapper.Wizard
{
	public class SilentWizardController : IWizardController
	{
		private static readonly ILogger Log = LogManager.GetLogger("WizardController");

		// Collection of first panes for each installation mode (install, uninstall, maintenance)
		private readonly Dictionary<InstallerMode, IWizardPaneModel> _firstPanes = new Dictionary<InstallerMode, IWizardPaneModel>();

		private InstallerMode _mode;
		private IWizardPaneModel _currentPane;

		public IContainer Container { get; set; }

		public InstallerMode Mode
		{
			get { return _mode; }

			set
			{
				Log.Info("Changing wizard ui mode [{0}]", value);
				_mode = value;
			}
		}

		public IWizardPaneHost PaneHost { get; set; }

		public void Configure(Action<IWizardConfiguration> configuration)
		{
			IWizardConfiguration wizardConfiguration = Container.Resolve<IWizardConfiguration>();
			configuration(wizardConfiguration);
		}

		public IEnumerable<WizardSection> GetSections()
		{
			throw new InvalidOperationException();
		}

		public IWizardPaneModel CurrentPane
		{
			get
			{
				// The first read after Mode is set loads that mode's registered first pane; if no
				// pane is registered for Mode, this returns null.
				if (_currentPane == null &&
				    _firstPanes.ContainsKey(Mode))
				{
					LoadPane(_firstPanes[Mode]);
				}

				return _currentPane;
			}

			set
			{
				_currentPane = value;
			}
		}

		public WizardSection CurrentSection
		{
			get { throw new InvalidOperationException(); }

			set { throw new InvalidOperationException(); }
		}

		public IDictionary<InstallerMode, IWizardPaneModel> FirstPanes
		{
			get { return _firstPanes; }
		}

		public IDictionary<InstallerMode, List<WizardSection>> Sections
		{
			get { throw new InvalidOperationException(); }
		}

		public IWizardPaneModel CheckPreviousPane()
		{
			throw new InvalidOperationException();
		}

		public void LoadPane(IWizardPaneModel pane)
		{
			Log.Info("SilentWizardController::LoadPane(" + pane.GetType().Name + ") >>");

			// The previous pane is replaced outright, with no back stack as in WizardController.
			_currentPane = pane;
			// Load pane
			if (PaneHost != null)
			{
				try
				{
					// Host failures are logged and swallowed, so _currentPane is already switched
					// even if the view failed to load.
					PaneHost.LoadPane(pane);
				}
				catch (Exception ex)
				{
					Log.Error("Exception PaneHost.LoadPane(): {0}", ex);
				}
			}

			Log.Info("SilentWizardController::LoadPane <<");
		}

		static readonly List<WizardSection> EmptyWizardSectionList = new List<WizardSection>();


		public void SwitchPreviousPane()
		{
			throw new InvalidOperationException();
		}

		public void ExecuteAllNext()
		{
			Log.Info("SilentWizardController::ExecuteAllNext() >>");
			
			// The loop only advances when a pane's Next ends up calling LoadPane here; a Next that
			// loads nothing leaves the same pane current, and it is processed again.
			IWizardNavigator navigator = Container.Resolve<IWizardNavigator>();
			bool done = false;
			while (!done)
			{
				// Reads the field rather than CurrentPane, so the first pane must already be
				// loaded (for example by reading CurrentPane) before this runs.
				Log.Info("SilentWizardController::Execute " + _currentPane.GetType().Name);

				// Execute command is given precedence to next command
				if (_currentPane.InstallButtonEnabled)
				{
					// Install takes precedence over uninstall, next and finish when several are
					// enabled, and the pane commits its input before the install command runs.
					Log.Info("Committing");
					_currentPane.Commit();
					Log.Info("Commited");

					Log.Info("Install Enabled >> Executing Install");
					Container.Resolve<StartInstallCommand>().Execute(this);
					done = true;
					Log.Info("Install Enabled >> Install command executed, leaving execution batch");
				}
				else if (_currentPane.UninstallButtonEnabled)
				{
					Log.Info("Committing");
					_currentPane.Commit();
					Log.Info("Commited");

					Log.Info("Uninstall Enabled >> Executing Uninstall");
					// The uninstall command is given Mode, while the install command above is
					// given the controller.
					Container.Resolve<ApplyCommand>().Execute(Mode);
					done = true;
					Log.Info("Uninstall Enabled >> Uninstall command executed, leaving execution batch");
				}
				else if (_currentPane.NextButtonEnabled)
				{
					Log.Info("Committing");
					_currentPane.Commit();
					Log.Info("Commited");

					Log.Info("Next Enabled >> Going next");
					// No done flag is set, so the loop continues with whatever pane Next loaded.
					_currentPane.Next(navigator);
				}
				else if (_currentPane.FinishButtonEnabled)
				{
					Log.Info("Finish Enabled >> Launching ExitInstall command...");
					// Finish, unlike the other actions, does not commit the pane first.
					Container.Resolve<ExitInstallCommand>().Execute(Mode);
					done = true;
				}
				else
				{
					Log.Info("Could not define action for " + _currentPane.GetType().Name);
					// A pane with every action disabled ends the run with an exception instead of
					// looping forever.
					throw new InvalidOperationException("Unexpected no action for pane " + _currentPane.GetType().Name);
				}
			}

			Log.Info("SilentWizardController::ExecuteAllNext() <<");
		}
	}
}
