/*
 * Wraps window display, view creation and dispatch to the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ZalriNia.Installer.Bootstrapper.Ux.ViewModelling
{
    public interface IViewHandler
    {
        Dispatcher DefaultDispatcher { get; set; }

        void Show(Window viewhost);

        /// <summary>
        /// Reports the dialog's result as a bool.
        /// </summary>
        bool ShowDialog(Window viewhost);

        ContentControl Create(Type viewType);

        void InvokeOnUiThread(Action action);

        /// <summary>
        /// The generic overloads pass one argument to the delegate; the next overload also returns
        /// the delegate's result to the caller.
        /// </summary>
        void InvokeOnUiThread<TData>(Action<TData> action, TData data);
        TResult InvokeOnUiThread<TArg, TResult>(Func<TArg, TResult> action, TArg data);
    }
}
