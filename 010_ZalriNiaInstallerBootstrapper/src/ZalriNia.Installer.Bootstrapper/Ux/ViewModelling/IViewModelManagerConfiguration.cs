/*
 * Registration API handed to IViewModelManager.Setup. It maps a view model type to a
 * ContentControl view, or discovers mappings from an assembly or an IAutoDiscoverProcessor.
 */
using System.Reflection;
using System.Windows.Controls;

namespace ZalriNia.Installer.Bootstrapper.Ux.ViewModelling
{
    public interface IViewModelManagerConfiguration
    {
        void AddMapping<TViewModel, TView>() where TViewModel : ViewModelBase<TViewModel>, new()
            where TView : ContentControl;

        /// <summary>
        /// Unlike the generic overload, this form gives no compile-time check on either type.
        /// </summary>
        void AddMapping(System.Type viewModelType, System.Type viewType);

        void AutoDiscover(Assembly assembly);

        void AutoDiscover(IAutoDiscoverProcessor autoDiscoverProcessor);
    }
}
