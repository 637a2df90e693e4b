/*
 * Creates one process-wide composition container in the static constructor and gives the same
 * instance to ViewModelManagerFactory, so view models resolve from it.
 */
using ZalriNia.Utilities.Composition;
using ZalriNia.Installer.Bootstrapper.Ux.ViewModelling;

namespace ZalriNia.Installer.Bootstrapper
{
    public static class InstallerCore
    {
        public static Container Container { get; private set; }

        static InstallerCore()
        {
            Container = new Container();

            ViewModelManagerFactory.Container = Container;
        }
    }
}
