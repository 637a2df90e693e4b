using System;

namespace ZalriNia.Installer.Bootstrapper.Wizard
{
	/// <summary>
	/// Marks a view model as a wizard pane. DiscoverPanes only registers concrete classes that
	/// carry it and whose names end in ViewModel.
	/// </summary>
	public class PaneOptionsAttribute : Attribute
	{
		/// <summary>
		/// Name of pane (UI resource key in [section][key] format)
		/// </summary>
		public string Id { get; set; }

		/// <summary>
		/// Name of section (UI resource key in [section][key] format). If empty, not displayed in UI
		/// </summary>
		public string Category { get; set; }

		/// <summary>
		/// Type of pane
		/// </summary>
		public PaneType PaneType { get; set; }

		/// <summary>
		/// If set, next pane in installation sequence
		/// </summary>
		public Type NextPaneModel { get; set; }

		/// <summary>
		/// Defaults to an empty category and PaneType.Normal.
		/// </summary>
		public PaneOptionsAttribute(string id)
			: this(id, PaneType.Normal)
		{
		}

		/// <summary>
		/// The category is the empty string, so the pane is not displayed in UI.
		/// </summary>
		public PaneOptionsAttribute(string id, PaneType paneType)
			: this(id, string.Empty, paneType)
		{
		}

		public PaneOptionsAttribute(string id, string category)
			: this(id, category, PaneType.Normal)
		{
		}

		public PaneOptionsAttribute(string id, string category, PaneType paneType)
		{
			Id = id;
			Category = category;
			PaneType = paneType;
		}
	}
}
