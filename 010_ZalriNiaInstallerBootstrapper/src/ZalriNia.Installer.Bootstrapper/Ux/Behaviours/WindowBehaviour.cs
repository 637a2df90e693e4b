/*
 * Lets XAML attach a command to a window's Closing event through the OnClosing attached property.
 * Setting the property subscribes a handler, and that handler runs the command with the event's
 * cancel arguments.
 */
using System.Windows;
using System.Windows.Input;
using ZalriNia.Logger;

namespace ZalriNia.Installer.Bootstrapper.Ux.Behaviours
{
  public static class WindowBehaviour
  {
    public static ILogger Log = LogManager.GetLogger("Behaviours");

    public static void SetOnClosing(DependencyObject element, ICommand value)
    {
      element.SetValue(OnClosingProperty, value);
    }

    public static ICommand GetOnClosing(DependencyObject element)
    {
      return (ICommand) element.GetValue(OnClosingProperty);
    }

    public static readonly DependencyProperty OnClosingProperty = DependencyProperty.RegisterAttached(
                    "OnClosing", typeof(ICommand), typeof(WindowBehaviour),
       new FrameworkPropertyMetadata(new PropertyChangedCallback((dependencyObject, args) =>
                                                    {
                                                      var cmd = (ICommand)args.NewValue;
                                                      // The cast throws if the property is set on anything
                                                      // other than a Window.
                                                      var w = (Window) dependencyObject;
                                                      // Each value change adds another handler and none
                                                      // are removed, so a command set earlier still runs
                                                      // on close from its own closure.
                                                      w.Closing += (sender, args2) =>
                                                                   {
                                                                     if (cmd != null)
                                                                     {
                                                                       // The command receives the CancelEventArgs, so it
                                                                       // can set Cancel to keep the window open.
                                                                       cmd.Execute(args2);
                                                                     }
                                                                   };
                                                    })));
  }
}
