/*
 * Maps view model types to view types, and builds views, view models and hosting windows from that
 * map. Setup hands a configuration object to the caller. Its mappings go into a dictionary shared
 * by every manager, and both types are registered with Container. Views come from ViewHandler and
 * view models from Container, so Setup must run before any lookup. CreateViewModelEx chains the
 * steps: resolve, initialise, build the view, wrap it in a window if needed, then show it modal or
 * modeless.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using ZalriNia.Installer.Bootstrapper.Wizard;
using ZalriNia.Logger;
using ZalriNia.Utilities.Composition;


namespace ZalriNia.Installer.Bootstrapper.Ux.ViewModelling
{
  public class ViewModelManager : IViewModelManager
  {
    /// <summary>
    /// Configuration passed to the Setup callback; every route into it ends in AddMapping(Type,
    /// Type).
    /// </summary>
    class VmmConfiguration : IViewModelManagerConfiguration
    {
      private readonly IViewModelManager _viewModelManager;

      public VmmConfiguration(IViewModelManager viewModelManager)
      {
        _viewModelManager = viewModelManager;
      }

      public void AddMapping<TViewModel, TView>()
        where TViewModel : ViewModelBase<TViewModel>, new()
        where TView: ContentControl
      {
        AddMapping(typeof (TViewModel), typeof (TView));
      }

      public void AddMapping(Type viewModelType, Type viewType)
      {
        Log.Info("Adding view / view model mapping [{0}][{1}]", viewModelType, viewType);
        // Indexer assignment, so mapping the same view model type again replaces the earlier view
        // type instead of throwing.
        ViewModelMap[viewModelType] = viewType;

        // Both types are registered so Container can resolve them later.
        _viewModelManager.Container.Setup(c =>
                                          {
                                            c.Register(viewModelType);
                                            c.Register(viewType);
                                          });
      }

      public void AutoDiscover(IAutoDiscoverProcessor autoDiscoverProcessor)
      {
        var mappings = autoDiscoverProcessor.GetMappings();

        foreach (var item in mappings)
        {
          AddMapping(item.ViewModelType, item.ViewType);
        }
      }

      public void AutoDiscover(Assembly assembly)
      {
        AutoDiscover(new AssemblyViewModelAutoDiscoveryProcessor(assembly));
      }
    }

    #region ViewModelManager

    private static readonly ILogger Log = LogManager.GetLogger("ViewModelManager");

    /// <summary>
    /// Static, so mappings added through any manager instance are visible to all instances.
    /// </summary>
    private static readonly Dictionary<Type, Type> ViewModelMap = new Dictionary<Type, Type>();

    public IContainer Container { get; set; }

    public IViewHandler ViewHandler { get; set; }
    
    public void Setup(Action<IViewModelManagerConfiguration> manualConfiguration)
    {
      if (manualConfiguration != null)
        manualConfiguration(new VmmConfiguration(this));
    }

    public Type GetViewTypeFor(Type viewModelType)
    {
      Log.Info("Searching assembly for [{0}] view", viewModelType.Name);

      if (ViewModelMap.ContainsKey(viewModelType))
      {
        return ViewModelMap[viewModelType];
      }

      // An unmapped view model type always ends in this exception.
      throw new Exception("Unknown view for viewmodel type");
    }

    public ContentControl GetViewFor(Type viewModelType)
    {
      // search internal mapping first
      if (ViewModelMap.ContainsKey(viewModelType))
      {
        Log.Info("View type [{0}] found in map", viewModelType.Name);
        // ViewHandler creates a new control on every call; callers that want reuse, such as the
        // converter, cache the control themselves.
        return ViewHandler.Create(ViewModelMap[viewModelType]);
      }

      // else resolve view
      var viewType = GetViewTypeFor(viewModelType);
      return ViewHandler.Create(viewType);
    }

    public ContentControl GetViewFor<T>(ViewModelBase<T> instance) where T : ViewModelBase<T>, new()
    {
      var view = GetViewFor(typeof (T));
      view.DataContext = instance;

      return view;
    }

    public ContentControl GetViewFor<T>(Action<T> initializer) where T : IViewModel, new()
    {
      var view = GetViewFor(typeof (T));

      // If the created view already carries a T as its DataContext, that instance is kept and only
      // initialised. Otherwise a fresh T is resolved from Container and assigned.
      if (view.DataContext is T)
      {
        if (initializer != null)
          initializer((T)view.DataContext);
      }
      else
      {
        // create or update the datacontext
        view.DataContext = CreateViewModel(initializer);
      }

      return view;
    }

    public TViewModel CreateViewModel<TViewModel>(Type type, Action<TViewModel> initializer = null) where TViewModel : IViewModel
    {
      // Resolves by runtime type and then casts, so a resolved object that is not a TViewModel
      // raises InvalidCastException.
      var t = (TViewModel) Container.Resolve(type);

      if (initializer != null)
        initializer(t);

      return t;
    }

    public T CreateViewModel<T>(Action<T> initializer = null) where T : IViewModel, new()
    {
      var t = Container.Resolve<T>();
      if (initializer != null)
        initializer(t);
      
      return t;
    }

    public TViewModel CreateViewModelEx<TViewModel>(Action<TViewModel> initializer = null)
        where TViewModel : class, IViewModel, new()
    {
      Log.Info("Creating view model [{0}]", typeof (TViewModel));
      var viewModelType = typeof (TViewModel);
      // Inherited ViewOptions attributes also count. With no attribute, the view is shown modeless
      // in default window style.
      var viewModelViewOptions = viewModelType.GetCustomAttributes(typeof(ViewOptionsAttribute), true).Cast<ViewOptionsAttribute>().FirstOrDefault();

      var viewModel = default(TViewModel);
      viewModel = Container.Resolve<TViewModel>();

      if (initializer != null)
      {        
        initializer(viewModel);
      }

      var topLevelView = GetViewFor(typeof(TViewModel));
      topLevelView.DataContext = viewModel;

      Window viewHost = null;
      Log.Info("Setting up view host");
      // short circuit when view is a window derivative, otherwise create viewhost
      if (topLevelView is Window)
      {
        viewHost = (Window) topLevelView;
        if (Application.Current != null)
        {
          if (!Application.Current.MainWindow.Equals(viewHost))
          {
            viewHost.Owner = Application.Current.MainWindow;
          }          
        }
      }
      else
      {
        // Non-window views are wrapped in a centred window that sizes to its content. An inner
        // ContentControl holds the view, and the window shares the view's DataContext.
        viewHost = new Window();
        viewHost.Content = new ContentControl();
        viewHost.SizeToContent = SizeToContent.WidthAndHeight;
        viewHost.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (Application.Current != null)
        {
          viewHost.Owner = Application.Current.MainWindow;  
        }
        

        if (viewModelViewOptions != null)
        {
          // XOR with Modal clears that flag when it is set. For example, Dialog|Modal is matched
          // as Dialog and gets a single border that can only be minimised.
          switch (viewModelViewOptions.ViewMode ^ ViewMode.Modal)
          {
            case ViewMode.ToolWindow:
              viewHost.WindowStyle = WindowStyle.ToolWindow;
              break;
            case ViewMode.Dialog:
              viewHost.WindowStyle = WindowStyle.SingleBorderWindow;
              viewHost.ResizeMode = ResizeMode.CanMinimize;
              break;
          }
        }

        var content = (ContentControl) viewHost.Content;
        content.Content = topLevelView;
        viewHost.DataContext = topLevelView.DataContext;
      }

      if ((viewModelViewOptions != null) && (viewModelViewOptions.ViewMode & ViewMode.Modal) != 0)
      {
        var modalResult = ViewHandler.ShowDialog(viewHost);

        // A false dialog result returns null instead of the view model, so callers can tell a
        // cancel from an accept.
        if (!modalResult)
          return default(TViewModel);
        
        return viewModel;
      }
     
      ViewHandler.Show(viewHost);
      // In both branches the host's DataContext is the resolved view model, so this returns that
      // same instance.
      return (TViewModel)viewHost.DataContext;
    }

    #endregion
  }
}
