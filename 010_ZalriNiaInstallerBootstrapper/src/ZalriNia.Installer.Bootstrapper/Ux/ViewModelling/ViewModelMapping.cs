/*
 * Pairs view model classes with their views in one assembly by naming convention. Concrete classes
 * ending in ViewModel, View or Pane are collected, and each is keyed by its name minus that
 * suffix. Every view model key that also has a view yields a mapping of the two types. View models
 * without a view, and views without a view model, are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ZalriNia.Logger;

namespace ZalriNia.Installer.Bootstrapper.Ux.ViewModelling
{
  public class ViewModelMapping
  {
    public ViewModelMapping(Type viewModelType, Type viewType)
    {
      ViewModelType = viewModelType;
      ViewType = viewType;
    }

    public Type ViewModelType { get; private set; }
    public Type ViewType { get; private set; }    
  }

  public class AssemblyViewModelAutoDiscoveryProcessor : IAutoDiscoverProcessor
  {
    private readonly Assembly _assembly;
    private static readonly ILoggerEx Log = LogManager.GetLogger("AssemblyAutoDiscover");

    public AssemblyViewModelAutoDiscoveryProcessor(Assembly assembly)
    {
      _assembly = assembly;
    }

    #region Implementation of IAutoDiscoverProcessor

    public IEnumerable<ViewModelMapping> GetMappings()
    {
      // perform the intial discovery phase based on viewmodel & view naming conventions
      var allTypes = _assembly.GetTypes().Where(type => !type.IsInterface &&
                                                          type.IsClass &&
                                                          !type.IsAbstract &&
                                                          (
                                                            type.Name.EndsWith("ViewModel") ||
                                                            type.Name.EndsWith("View") ||
                                                            type.Name.EndsWith("Pane"))
                                                          );            

      var vmMap = new Dictionary<string, Type>();
      var viewMap = new Dictionary<string, Type>();

      string typeName;
      foreach (var matchedType in allTypes)
      {
        typeName = matchedType.Name;
        if (typeName.EndsWith("ViewModel"))
        {
          typeName = typeName.Remove(typeName.Length - "ViewModel".Length);
          // A later type with the same base name overwrites an earlier one, so the last one
          // enumerated wins.
          vmMap[typeName] = matchedType;
          Log.Info("Detected viewmodel [{0}, name: '{1}']", matchedType, typeName);
        }
        else if (typeName.EndsWith("View") || typeName.EndsWith("Pane"))
        {
          // View and Pane are both four characters, so one length strips either: ShippingPane and
          // ShippingView both key to Shipping, and the later one replaces the earlier.
          typeName = typeName.Remove(typeName.Length - 4);
          viewMap[typeName] = matchedType;
          Log.Info("Detected view [{0}, name: '{1}']", matchedType, typeName);
        }
      }

      // Example: LicenseViewModel and LicenseView both key to License and produce one mapping,
      // while a lone WelcomeViewModel produces none. The anonymous objects only carry the key and
      // both types through the chain.
      return vmMap.Select(item => new
                                 {
                                   item,
                                   c = item.Key
                                 })
                          .Where(x => viewMap.ContainsKey(x.c))
                          .Select(x => new
                                  {
                                    x,
                                    vType = viewMap[x.c]
                                  })
                          .Select(c => new
                                       {
                                         c,
                                         vmType = c.x.item.Value
                                       })
                          .Select(c => new ViewModelMapping(c.vmType, c.c.vType))
                          .ToList();
    }

    #endregion
  }
}
