/*
 * Holds the interactive wizard's state: first panes and section lists for each mode, the current
 * pane and section, and a back stack of visited panes. LoadPane pushes the outgoing pane unless
 * its type has DoNotCache, shows the new pane through the host, raises a CurrentPane change and
 * selects the section listing the pane's type. SwitchPreviousPane pops the last pushed pane and
 * shows it the same way without pushing. Pane-change subscribers live in a static list shared by
 * all instances and are called only through NotifyPaneChange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalriNia.Installer.Bootstrapper.Ux;
using ZalriNia.Logger;
using ZalriNia.Utilities.Composition;

namespace ZalriNia.Installer.Bootstrapper.Wizard
{
	public partial class WizardController : NotifyPropertyChangedBase<WizardController>, IWizardController
	{
		private static readonly ILogger Log = LogManager.GetLogger("WizardController");

		// Collection of first panes for each installation mode (install, uninstall, maintenance)
		private readonly Dictionary<InstallerMode, IWizardPaneModel> _firstPanes = new Dictionary<InstallerMode, IWizardPaneModel>();

		// Collection of sections (left panel) for each installation mode (install, uninstall, maintenance)
		private readonly Dictionary<InstallerMode, List<WizardSection>> _wizardSections = new Dictionary<InstallerMode, List<WizardSection>>();

		private static readonly List<IPaneChangedNotification> PaneChangedNotifications = new List<IPaneChangedNotification>();
		private readonly Stack<IWizardPaneModel> _previousPanes = new Stack<IWizardPaneModel>();
		private InstallerMode _mode;
		private IWizardPaneModel _currentPane;
		private WizardSection _currentSection;

		/// <summary>
		/// Register for pane change notifications
		/// </summary>
		public static void RegisterForPaneChangeNotifications(IPaneChangedNotification paneChangedNotification)
		{
			PaneChangedNotifications.Add(paneChangedNotification);
		}


		/// <summary>
		/// Notifies subscriber to pane changes of pane change - done so we block the event cascade on the controller and give a last change 
		/// for the caller to do some extra synchronization. 
		/// </summary>
		public static void NotifyPaneChange()
		{
			// Every subscriber runs even if an earlier one throws, because each call is wrapped on
			// its own.
			foreach (IPaneChangedNotification notification in PaneChangedNotifications)
			{
				try
				{
					notification.PaneChanged();
				}
				catch (Exception)
				{
					// Ignore exceptions
				}
			}
		}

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


		static readonly List<WizardSection> EmptyWizardSectionList = new List<WizardSection>();

		/// <summary>
		/// Get the section belonging to the current mode 
		/// </summary>
		public IEnumerable<WizardSection> GetSections()
		{
			List<WizardSection> sections;
			// Returns a shared static empty list when no sections are configured for Mode or a
			// null list was stored, so callers must not modify the result.
			if (Sections.Count == 0 || !Sections.TryGetValue(Mode, out sections) || sections == null)
			{
				return EmptyWizardSectionList;
			}

			return sections;
		}

		public IWizardPaneModel CurrentPane
		{
			get
			{
				// Lazily loads the mode's first pane on first read, which also raises CurrentPane
				// and sets CurrentSection through LoadPane.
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
				OnPropertyChanged(x => x.CurrentPane);
			}
		}

		public WizardSection CurrentSection
		{
			get { return _currentSection; }

			set
			{
				_currentSection = value;
				OnPropertyChanged(x => x.CurrentSection);
			}
		}

		public IDictionary<InstallerMode, IWizardPaneModel> FirstPanes
		{
			get { return _firstPanes; }
		}

		public IDictionary<InstallerMode, List<WizardSection>> Sections
		{
			get { return _wizardSections; }
		}

		public IWizardPaneModel CheckPreviousPane()
		{
			// Peeks without popping, so a caller can test for history before SwitchPreviousPane
			// consumes it; null means the stack is empty.
			if (_previousPanes.Count == 0)
			{
				return null;
			}

			return _previousPanes.Peek();
		}

		public void LoadPane(IWizardPaneModel pane)
		{
			// The outgoing pane is pushed only if its type lacks DoNotCache; e.g. after A, then B
			// marked DoNotCache, then C, the stack holds only A, so Back from C returns to A.
			if (_currentPane != null &&
				Attribute.IsDefined(_currentPane.GetType(), typeof(DoNotCacheAttribute)) == false)
			{
				IWizardPaneModel currentPaneViewModel = _currentPane;
				_previousPanes.Push(currentPaneViewModel);
			}
			
			_currentPane = pane;
			// Load pane
			if(PaneHost != null)
			{
				try
				{
					// Host failures are logged and swallowed, so the model still switches even if
					// the view failed to load.
					PaneHost.LoadPane(pane);
				}
				catch (Exception ex)
				{
					Log.Error("Exception PaneHost.LoadPane(): {0}", ex);
				}
			}

			OnPropertyChanged(x => x.CurrentPane);
			// Selects the first section whose Panes contains the pane's exact type, or null if
			// none does; the CurrentSection setter raises its change.
			CurrentSection = GetSections().FirstOrDefault(x => x.Panes.Contains(_currentPane.GetType()));
		}

		public void SwitchPreviousPane()
		{
			if (_previousPanes.Count == 0)
			{
				return;
			}

			// The current pane is not pushed, so repeated Back walks down the stack, and panes
			// left this way cannot be reached again through Back.
			IWizardPaneModel wizardPaneModel = _previousPanes.Pop();
			if (PaneHost != null)
			{
				try
				{
					PaneHost.LoadPane(wizardPaneModel);
				}
				catch (Exception ex)
				{
					Log.Error("Exception PaneHost.LoadPane(): {0}", ex);
				}
			}
			
			_currentPane = wizardPaneModel;
			
			OnPropertyChanged(x => x.CurrentPane);
			CurrentSection = GetSections().FirstOrDefault(x => x.Panes.Contains(_currentPane.GetType()));
		}
	}
}
