/*
 * Data template selector that builds a template for each view model type. The template's visual
 * tree is the mapped view, with its DataContext bound to the item. Templates are cached per
 * selector instance; null and non-view-model items get the base selection.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ZalriNia.Installer.Bootstrapper.Ux.ViewModelling
{
  public class ViewModelSelector : DataTemplateSelector
  {
    private readonly ViewModelManagerFactory _vmmFactory = new ViewModelManagerFactory();
    private readonly Dictionary<Type, DataTemplate> _dtCache = new Dictionary<Type, DataTemplate>();  
    
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {      
      if (item == null)
        return base.SelectTemplate(item, container);

      if (item is IViewModel)
      {
        var viewModelType = item.GetType();
        // The map lookup runs on every call, cached or not, and throws for an unmapped view model
        // type.
        var viewType = _vmmFactory.GetManager().GetViewTypeFor(item.GetType());

        DataTemplate dt = null;

        if (!_dtCache.ContainsKey(viewModelType))
        {
          dt = new DataTemplate(item.GetType());

          var viewHostFactory = new FrameworkElementFactory(viewType, "viewHostFactory");
          // A Binding with no path binds DataContext to the templated item itself.
          viewHostFactory.SetBinding(FrameworkElement.DataContextProperty, new Binding());

          dt.VisualTree = viewHostFactory;
          
          // cache
          _dtCache[item.GetType()] = dt;
        }
        else
        {
          dt = _dtCache[item.GetType()];
        }
        
        return dt;        
      }

      return base.SelectTemplate(item, container);
    }    
  }
}
