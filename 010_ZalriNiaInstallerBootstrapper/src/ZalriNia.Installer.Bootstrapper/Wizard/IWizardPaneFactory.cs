/*
 * Creates pane models either generically or from a Type, registers the pane types found in an
 * assembly, and returns WizardPaneMetadata for each pane type.
 */
using System;
using System.Reflection;

namespace ZalriNia.Installer.Bootstrapper.Wizard
{
	public interface IWizardPaneFactory
	{
		TPaneModel CreatePane<TPaneModel>() where TPaneModel : IWizardPaneModel, new();
		IWizardPaneModel CreatePane(Type type);
		void DiscoverPanes(Assembly assembly);
		WizardPaneMetadata GetPaneMetadata(Type wizardPaneModelType);
	}
}
