/*
 * Creates view models and finds the views registered for them. Setup takes a callback that
 * receives an IViewModelManagerConfiguration, where mappings are added by hand or by
 * auto-discovery. GetViewTypeFor and the GetViewFor overloads then look views up by view model
 * type or instance.
 */
using System;
using System.Windows.Controls;
using ZalriNia.Utilities.Composition;

namespace ZalriNia.Installer.Bootstrapper.Ux.ViewModelling
{
    public interface IViewModelManager
    {
        IContainer Container { get; set; }

        void Setup(Action<IViewModelManagerConfiguration> manualConfiguration);
        Type GetViewTypeFor(Type viewModelType);
        ContentControl GetViewFor(Type viewModelType);
        ContentControl GetViewFor<T>(ViewModelBase<T> instance) where T : ViewModelBase<T>, new();
        ContentControl GetViewFor<T>(Action<T> initializer) where T : IViewModel, new();
        /// <summary>
        /// The Type argument lets the concrete view model be chosen at run time while the result is
        /// typed as TViewModel; the initializer is optional.
        /// </summary>
        TViewModel CreateViewModel<TViewModel>(Type type, Action<TViewModel> initializer = null)
            where TViewModel : IViewModel;
        T CreateViewModel<T>(Action<T> initializer = null) where T : IViewModel, new();
        /// <summary>
        /// Unlike CreateViewModel&lt;T&gt;, this also constrains TViewModel to be a reference type.
        /// </summary>
        TViewModel CreateViewModelEx<TViewModel>(Action<TViewModel> initializer = null)
            where TViewModel : class, IViewModel, new();

    }
}
