/*
 * Facade passed to the controller's Configure callback. AddSequence resolves a sequence builder
 * from the container and sets its mode. DiscoverPanesInAssembly delegates to the pane factory. The
 * UseDefault methods map the built-in progress and complete models to caller-supplied WPF views
 * through the view-model manager.
 */
using System.Reflection;
using ZalriNia.Installer.Bootstrapper.Ux.ViewModelling;
using ZalriNia.Installer.Bootstrapper.Wizard.StandardModels;
using ZalriNia.Utilities.Composition;

namespace ZalriNia.Installer.Bootstrapper.Wizard
{
	public class WizardConfiguration : IWizardConfiguration
	{
		public IContainer Container { get; set; }
		public IWizardController Controller { get; set; }
		public IWizardPaneFactory PaneFactory { get; set; }
		public IViewModelManager ViewModelManager { get; set; }


		public ISequenceConfiguration AddSequence(InstallerMode installerMode)
		{
			// The builder's Mode must be set here, before FirstPane or Sections, because those
			// calls key the controller's dictionaries by it.
			ISequenceConfiguration sequenceConfiguration = Container.Resolve<ISequenceConfiguration>();
			sequenceConfiguration.Mode = installerMode;

			return sequenceConfiguration;
		}


		/// <summary>
		/// Maps only the complete pane; the progress pane's mapping is left as it was.
		/// </summary>
		public void UseDefaultApplyCompleteModelWith<TInstallCompleteView>()
     		where TInstallCompleteView : System.Windows.Controls.ContentControl
		{
			ViewModelManager.Setup(x => 
			{
				x.AddMapping<ApplyCompleteViewModel, TInstallCompleteView>();
			});
		}

		/// <summary>
		/// Returns this for chaining, unlike the void UseDefault methods.
		/// </summary>
		public IWizardConfiguration DiscoverPanesInAssembly(Assembly assembly)
		{
			PaneFactory.DiscoverPanes(assembly);
			return this;
		}

		/// <summary>
		/// Maps both the complete and the progress models in a single Setup call.
		/// </summary>
		public void UseDefaultProgressAndCompleteWithCustomViews<TProgressView, TInstallCompleteView>()
			where TProgressView : System.Windows.Controls.ContentControl
     		where TInstallCompleteView : System.Windows.Controls.ContentControl
		{
			ViewModelManager.Setup(x =>
			{
				x.AddMapping<ApplyCompleteViewModel, TInstallCompleteView>();
				x.AddMapping<ApplyProgressViewModel, TProgressView>();
			});
		}

		public void UseDefaultProgressModelWith<TProgressView>()
			where TProgressView : System.Windows.Controls.ContentControl
		{
			ViewModelManager.Setup(x =>
			{
				x.AddMapping<ApplyProgressViewModel, TProgressView>();
			});
		}
	}
}
