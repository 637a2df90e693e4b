/*
 * Base for wizard pane models. It holds the button flags that the controllers read, empty Setup
 * and Commit hooks, a Validated hook that returns true, and an abstract Next that chooses the
 * following pane. The defaults leave Next and Back enabled and every other action off. While
 * IsSilent is true, property-change notifications are dropped.
 */
using System;
using System.Linq.Expressions;
using ZalriNia.Installer.Bootstrapper.Ux.ViewModelling;

namespace ZalriNia.Installer.Bootstrapper.Wizard
{
	public abstract class WizardPaneModel<T> : ViewModelBase<T>, IWizardPaneModel
		where T : IWizardPaneModel
	{
		protected WizardPaneModel()
		{
			// Defaults
			NavigationButtonsEnabled = true;
			RestartButtonEnabled = false;
			FinishButtonEnabled = false;
			UninstallButtonEnabled = false;
			InstallButtonEnabled = false;
			BackButtonHidden = false;
			NextButtonHidden = false;

			IsSilent = false;
		}

		public abstract void Next(IWizardNavigator navigator);

		public virtual void Setup() { }

		public virtual void Commit() { }

		public virtual bool Validated()
		{
			return true;
		}

		public bool NavigationButtonsEnabled
		{
			// True only when Next and Back are both enabled; setting it overwrites both, e.g.
			// false disables Next and Back together.
			get { return NextButtonEnabled && BackButtonEnabled; }
			set
			{
				NextButtonEnabled = value;
				BackButtonEnabled = value;
			}
		}

		protected override void OnPropertyChanged<TResult>(Expression<Func<T, TResult>> expression)
		{
			// Silent panes raise no PropertyChanged, so an unattended run does no UI binding work.
			if (IsSilent == false)
			{
				base.OnPropertyChanged(expression);
			}
		}

		public bool RestartButtonEnabled { get; set; }
		public bool FinishButtonEnabled { get; set; }
		public bool UninstallButtonEnabled { get; set; }
		public bool InstallButtonEnabled { get; set; }
		public bool BackButtonHidden { get; set; }
		public bool NextButtonHidden { get; set; }
		public bool BackButtonEnabled { get; set; }
		public bool NextButtonEnabled { get; set; }
		public bool IsSilent { get; set; }
	}
}
