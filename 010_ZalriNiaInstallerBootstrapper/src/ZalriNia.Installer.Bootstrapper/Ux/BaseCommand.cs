/*
 * Adapts WPF ICommand to a parameterless and a typed command base. The explicit ICommand methods
 * forward to the abstract Execute and the virtual CanExecute, and any exception thrown by Execute
 * is logged and swallowed. CanExecuteChanged handlers live in a private delegate field that is
 * updated with a compare-and-swap loop. Subclasses raise the event by calling
 * InvokeCanExecuteChanged.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ZalriNia.Logger;

namespace ZalriNia.Installer.Bootstrapper.Ux
{
	public abstract class BaseCommand : DependencyObject, ICommand
	{
		protected static readonly ILogger Log = LogManager.GetLogger("BaseCommand");

		public abstract void Execute();

		public virtual bool CanExecute() { return true; }

		void ICommand.Execute(object parameter)
		{
			try
			{
				Execute();
			}
			catch (Exception ex)
			{
				Log.Error("Exception: {0}", ex);
			}
		}

		bool ICommand.CanExecute(object parameter)
		{
			return CanExecute();
		}

		private EventHandler _canExecuteChanged;
		public event EventHandler CanExecuteChanged
		{
			add
			{
				EventHandler originalHandler = _canExecuteChanged;
				// Retries until no other thread has replaced the delegate between the read and the
				// swap: CompareExchange returns the value it found, so a mismatch means the
				// combine is redone on the newer delegate.
				EventHandler wantedHandler;
				do
				{
					wantedHandler = originalHandler;
					EventHandler newHandler = (EventHandler)Delegate.Combine(wantedHandler, value);
					originalHandler = System.Threading.Interlocked.CompareExchange(
						ref _canExecuteChanged, newHandler, wantedHandler);
				}
				while (originalHandler != wantedHandler);
			}
			remove
			{
				EventHandler originalHandler = _canExecuteChanged;
				EventHandler wantedHandler;
				// Same compare-and-swap retry as add; removing a handler that was never added
				// leaves the delegate unchanged.
				do
				{
					wantedHandler = originalHandler;
					EventHandler newHandler = (EventHandler)Delegate.Remove(wantedHandler, value);
					originalHandler = System.Threading.Interlocked.CompareExchange(
						ref _canExecuteChanged, newHandler, wantedHandler);
				}
				while (originalHandler != wantedHandler);
			}
		}

		protected void InvokeCanExecuteChanged()
		{
			if (_canExecuteChanged != null)
			{
				_canExecuteChanged(this, EventArgs.Empty);
			}
		}
	}

	public abstract class BaseCommand<T> : DependencyObject, ICommand
	{
		protected static readonly ILogger Log = LogManager.GetLogger("BaseCommand");

		public abstract void Execute(T parameter);

		public virtual bool CanExecute(T parameter) { return true; }

		void ICommand.Execute(object parameter)
		{
			try
			{
				// A parameter of another type, or null, becomes default(T) instead of causing an
				// invalid cast; e.g. a string passed to a BaseCommand<int> executes with 0.
				Execute(parameter is T ? (T)parameter : default(T));
			}
			catch (Exception ex)
			{
				Log.Error("Exception: {0}", ex);
			}
		}

		bool ICommand.CanExecute(object parameter)
		{
			// Uses the same fallback as Execute, so CanExecute sees default(T) for a null or
			// mistyped parameter.
			return CanExecute(parameter is T ? (T)parameter : default(T));
		}

		private EventHandler _canExecuteChanged;
		public event EventHandler CanExecuteChanged
		{
			add
			{
				EventHandler originalHandler = _canExecuteChanged;
				EventHandler wantedHandler;
				do
				{
					wantedHandler = originalHandler;
					EventHandler newHandler = (EventHandler)Delegate.Combine(wantedHandler, value);
					originalHandler = System.Threading.Interlocked.CompareExchange(
						ref _canExecuteChanged, newHandler, wantedHandler);
				}
				while (originalHandler != wantedHandler);
			}
			remove
			{
				EventHandler originalHandler = _canExecuteChanged;
				EventHandler wantedHandler;
				do
				{
					wantedHandler = originalHandler;
					EventHandler newHandler = (EventHandler)Delegate.Remove(wantedHandler, value);
					originalHandler = System.Threading.Interlocked.CompareExchange(
						ref _canExecuteChanged, newHandler, wantedHandler);
				}
				while (originalHandler != wantedHandler);
			}
		}

		protected void InvokeCanExecuteChanged()
		{
			if (_canExecuteChanged != null)
			{
				_canExecuteChanged(this, EventArgs.Empty);
			}
		}
	}
}
