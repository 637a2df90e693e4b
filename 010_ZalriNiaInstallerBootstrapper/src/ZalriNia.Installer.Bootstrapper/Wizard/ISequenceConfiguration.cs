/*
 * Fluent setup of one installer mode's wizard sequence; the pane and section methods return the
 * configuration for chaining.
 */
using System.Collections.Generic;

namespace ZalriNia.Installer.Bootstrapper.Wizard
{
    public interface ISequenceConfiguration
    {
		ISequenceConfiguration FirstPane<TPaneModel>() where TPaneModel : IWizardPaneModel, new();
	    InstallerMode Mode { get; set; }
	    ISequenceConfiguration Sections(IEnumerable<WizardSection> wizardSections);
    }
}
