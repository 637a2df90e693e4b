/*
 * Resolves the view model manager from a static container, which must be assigned before
 * GetManager is called.
 */
using ZalriNia.Utilities.Composition;

namespace ZalriNia.Installer.Bootstrapper.Ux.ViewModelling
{
    public class ViewModelManagerFactory
    {
        public static IContainer Container { get; set; }

        public IViewModelManager GetManager()
        {
            return Container.Resolve<IViewModelManager>();
        }
    }
}
