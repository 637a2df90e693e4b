/*
 * Progress pane model. The Progress, Message and Filename setters store the value and raise a
 * change notification, which WizardPaneModel drops while the pane is silent. Navigation starts
 * disabled, and the sealed default's Next moves to the default complete pane.
 */
using System.Linq.Expressions;

namespace ZalriNia.Installer.Bootstrapper.Wizard.StandardModels
{
	/// <summary>
	/// DiscoverPanes reads attributes with inheritance, so the sealed ApplyProgressViewModel below
	/// is found under this pane ID and type even though the attribute sits on the abstract base.
	/// </summary>
	[PaneOptions("PID_Progress", PaneType.Progress)]
	public abstract class ApplyProgressViewModel<TViewModel> :
		WizardPaneModel<TViewModel>,
		IApplyProgressViewModel, IApplyProgress
		where TViewModel : ApplyProgressViewModel<TViewModel>
	{
		private int _progress;
		private string _message;
		private string _filename;

		protected ApplyProgressViewModel()
		{
			NavigationButtonsEnabled = false;
		}

		// IApplyProgress

		public int Progress
		{
			get { return _progress; }
			set
			{
				_progress = value;
				OnPropertyChanged(x => x.Progress);
			}
		}

		public string Message
		{
			get { return _message; }
			set
			{
				_message = value;
				OnPropertyChanged(x => x.Message);
			}
		}

		public string Filename
		{
			get { return _filename; }
			set
			{
				_filename = value;
				OnPropertyChanged(x => x.Filename);
			}
		}

		public override void Setup()
		{
		}

		public override void Commit()
		{
		}

		public override bool Validated()
		{
			return true;
		}
	}

	public sealed class ApplyProgressViewModel : ApplyProgressViewModel<ApplyProgressViewModel>
	{
		public override void Next(IWizardNavigator navigator)
		{
			// Creates and loads the sealed default complete pane, whatever complete model a
			// product maps elsewhere.
			navigator.NavigateTo<ApplyCompleteViewModel>();
		}
	}
}
