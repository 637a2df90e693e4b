/*
 * Fluent builder for one installer mode's sequence. FirstPane creates the pane, sets it up and
 * records it as the controller's first pane for Mode. Sections stores a list copy for Mode. Set
 * Mode before calling either method.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZalriNia.Installer.Bootstrapper.Wizard
{
	public class SequenceConfiguration : ISequenceConfiguration
	{
		public IWizardController Controller { get; set; }

		public InstallerMode Mode { get; set; }

		public IWizardPaneFactory PaneFactory { get; set; }

		public ISequenceConfiguration FirstPane<TPaneModel>() where TPaneModel : IWizardPaneModel, new()
		{
			TPaneModel wizardPane = PaneFactory.CreatePane<TPaneModel>();
			wizardPane.Setup();

			Controller.FirstPanes[Mode] = wizardPane;

			return this;
		}

		public ISequenceConfiguration Sections(IEnumerable<WizardSection> wizardSections)
		{
			Controller.Sections[Mode] = wizardSections.ToList();
			return this;
		}
	}
}
