/*
 * Shows WPF windows and builds views from the container, moving work to the UI thread through an
 * optional dispatcher. When DefaultDispatcher is null or belongs to the calling thread, work runs
 * inline; otherwise it is invoked synchronously on the dispatcher and the caller waits for the
 * result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZalriNia.Utilities.Composition;


namespace ZalriNia.Installer.Bootstrapper.Ux.ViewModelling
{
  public class DefaultViewHandler : IViewHandler
  {    
    public IContainer Container { get; set; }

    public Dispatcher DefaultDispatcher { get; set; }
    
    public void Show(Window viewhost)
    {
      viewhost.Show();
    }

    public bool ShowDialog(Window viewhost)
    {
      viewhost.ShowDialog();
      // A dialog closed without a result (null DialogResult) counts as false.
      return viewhost.DialogResult.HasValue ? viewhost.DialogResult.Value : false;
    }

    public ContentControl Create(Type viewType)
    {
      if (DefaultDispatcher != null && !DefaultDispatcher.CheckAccess())
      {
        // Calls Create again on the dispatcher thread, where the access check passes and the view
        // is resolved there.
        Func<Type, ContentControl> f = Create;
        return (ContentControl)DefaultDispatcher.Invoke(f, viewType);
      }
      else
      {
        return (ContentControl)Container.Resolve(viewType);
      }
    }

    public void InvokeOnUiThread(Action action)
    {
      if (DefaultDispatcher == null || DefaultDispatcher.CheckAccess())
      {
        action();
      }
      else
      {
        DefaultDispatcher.Invoke(action);
      }
    }

    public void InvokeOnUiThread<TData>(Action<TData> action, TData data)
    {
      if (DefaultDispatcher == null || DefaultDispatcher.CheckAccess())
      {
        action(data);
      }
      else
      {
        DefaultDispatcher.Invoke(action, data);
      }
    }

    public TResult InvokeOnUiThread<TArg, TResult>(Func<TArg, TResult> action, TArg data)
    {
      if (DefaultDispatcher == null || DefaultDispatcher.CheckAccess())
      {
        return action(data);
      }
      else
      {
        return (TResult)DefaultDispatcher.Invoke(action, data);
      }
    }
  }
}
