/*
 * Wizard state and navigation. FirstPanes and Sections are keyed by InstallerMode, so each mode
 * keeps its own starting pane and section list alongside the current Mode. Configure receives an
 * IWizardConfiguration, and LoadPane, SwitchPreviousPane and CheckPreviousPane move between panes
 * through PaneHost.
 */
using System.Collections.Generic;

namespace ZalriNia.Installer.Bootstrapper.Wizard
{
    public interface IWizardController
    {
        IWizardPaneModel CurrentPane { get; }

		InstallerMode Mode { get; set; }
		IWizardPaneHost PaneHost { get; set; }

        IWizardPaneModel CheckPreviousPane();

		void LoadPane(IWizardPaneModel pane);

		void SwitchPreviousPane();

        void Configure(System.Action<IWizardConfiguration> configuration);

        void ExecuteAllNext();

		IEnumerable<WizardSection> GetSections();
		WizardSection CurrentSection { get; set; }
		IDictionary<InstallerMode, IWizardPaneModel> FirstPanes { get; }
		IDictionary<InstallerMode, List<WizardSection>> Sections { get; }
	}
}
