/*
 * Binding converter that turns a view model object into its view control. It builds one view per
 * view model type through the view model manager and reuses that view afterwards. Each conversion
 * rebinds the cached view to the incoming view model and signals a wizard pane change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using ZalriNia.Installer.Bootstrapper.Wizard;

namespace ZalriNia.Installer.Bootstrapper.Ux.ViewModelling
{
  public class ViewModelConverter : IValueConverter
  {
    private readonly ViewModelManagerFactory _vmmFactory = new ViewModelManagerFactory();
    /// <summary>
    /// The cache belongs to this converter instance. Two view models of the same type share one
    /// control, and each conversion overwrites its DataContext.
    /// </summary>
    private readonly Dictionary<Type, ContentControl> _viewCache = new Dictionary<Type, ContentControl>();

    #region IValueConverter Members

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (value == null)
        return null;

      ContentControl view = null;
      // Values that are not view models convert to null.
      if (value is IViewModel)
      {        
        var viewModelType = value.GetType();
        if (!_viewCache.ContainsKey(viewModelType))
        {
          // create view
          view = _vmmFactory.GetManager().GetViewFor(viewModelType);
          // cache
          _viewCache[viewModelType] = view;
        }
        else
        {
          view = _viewCache[viewModelType];
        }
        view.DataContext = value;

        // notify pane change always as the converter will only be invoked with a new binding
        WizardController.NotifyPaneChange();
      }

      return view;
    }

    /// <summary>
    /// Binding is one-way only; converting back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotImplementedException();
    }

    #endregion
  }

}
