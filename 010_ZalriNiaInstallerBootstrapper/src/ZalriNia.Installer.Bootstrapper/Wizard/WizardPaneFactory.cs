using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ZalriNia.Installer.Bootstrapper.Ux.ViewModelling;

namespace ZalriNia.Installer.Bootstrapper.Wizard
{

	/// <summary>
	/// Per-type record built by DiscoverPanes from PaneOptionsAttribute, with the sequence default
	/// applied to Type.
	/// </summary>
	public class WizardPaneMetadata
	{
		public string Id { get; set; }
		public string Category { get; set; }
		public PaneType Type { get; set; }
		public Type ViewModelType { get; set; }
	}

	/// <summary>
	/// Extensibility required for both tools and custom actions
	/// </summary>
	public class WizardPaneFactory : IWizardPaneFactory
	{
		/// <summary>
		/// Maps a pane model type to its metadata and is filled only by DiscoverPanes.
		/// </summary>
		private readonly Dictionary<Type, WizardPaneMetadata> _wizardPaneMetdataMap = new Dictionary<Type, WizardPaneMetadata>();

		/// <summary>
		/// Gets the configured viewmodel manager
		/// </summary>
		public IViewModelManager ViewModelManager { get; set; }

		/// <summary>
		/// Create installation pane model
		/// </summary>
		public TPaneModel CreatePane<TPaneModel>() where TPaneModel : IWizardPaneModel, new()
		{
			return ViewModelManager.CreateViewModel<TPaneModel>();
		}

		/// <summary>
		/// Create installation pane model
		/// </summary>
		public IWizardPaneModel CreatePane(Type type)
		{
			return ViewModelManager.CreateViewModel<IWizardPaneModel>(type);
		}

		/// <summary>
		/// Creates pane models through the view-model manager and keeps metadata for the pane types
		/// found by discovery. Discovery first lets the view-model manager auto-discover the
		/// assembly. It then records each concrete class whose name ends in ViewModel and that
		/// carries PaneOptionsAttribute, keyed by its type.
		/// </summary>
		public void DiscoverPanes(Assembly assembly)
		{
			ViewModelManager.Setup(config => 
			{
				config.AutoDiscover(assembly);
			});


			// A class without the ViewModel suffix is skipped even if it has the attribute; the
			// query is lazy and only runs in the foreach below.
			var paneModels = assembly
				.GetTypes()
				.Where(type => type.IsAbstract == false && 
							   type.IsInterface == false && 
							   type.IsClass)
				.Where(type => type.Name.EndsWith("ViewModel"))
				.Where(type => type.GetCustomAttributes(typeof(PaneOptionsAttribute), true).Any())
		        .Select(type =>
				{
					var attribute = (PaneOptionsAttribute)type.GetCustomAttributes(typeof(PaneOptionsAttribute), true).First();
					return new WizardPaneMetadata
					{
						Id = attribute.Id,
						Category = attribute.Category,
						Type = attribute.PaneType,
						ViewModelType = type
					};
				});
			
			foreach (var paneModel in paneModels)
			{
				// Rediscovering a type overwrites its earlier entry; the flag change below still
				// reaches the map because the map holds this same object.
				_wizardPaneMetdataMap[paneModel.ViewModelType] = paneModel;

				// The default is InstallSequence
				PaneType paneType = paneModel.Type;
				// A pane with none of the SequenceSpecifier bits is placed in the install
				// sequence; e.g. if Progress carries none of them, Progress becomes Progress |
				// InstallSequence.
				if ((paneType & PaneType.SequenceSpecifier) == 0)
				{
					paneModel.Type |= PaneType.InstallSequence;
				}
			}
		}

		public WizardPaneMetadata GetPaneMetadata(Type wizardPaneModelType)
		{
			// Throws KeyNotFoundException for a type that DiscoverPanes never recorded.
			return _wizardPaneMetdataMap[wizardPaneModelType];
		}
	}
}
