/*
 * Registers the installer's services in the composition container for either an interactive or a
 * silent run. The isSilent flag selects the interactive or silent wizard controller and navigator.
 * For interactive runs, the resolved view handler then gets a default dispatcher and
 * ViewModelManagerFactory is pointed at this container.
 */
using System.Windows.Threading;
using ZalriNia.Installer.Bootstrapper.Commands;
using ZalriNia.Installer.Bootstrapper.Ux.ViewModelling;
using ZalriNia.Installer.Bootstrapper.Wizard;
using ZalriNia.Utilities.Composition;
using ILogger = ZalriNia.Logger.ILoggerEx;
using LogManager = ZalriNia.Logger.LogManager;

namespace ZalriNia.Installer.Bootstrapper
{
    public class InstallerCoreSetup
    {
        public readonly static ILogger Log = LogManager.GetLogger("ICSetup");

        public void Execute(IContainer container, IInstallerCore instance, bool isSilent = false, Dispatcher dispatcher = null)
        {
            container.Setup(c =>
            {
                c.Register<IInstallerCore>().FromInstance(instance);
                // The view handler and wizard services use the UnitOfWork reuse scope, while the
                // two configurations registered below are left at the container's default scope.
                c.Register<IViewHandler>().FromConcreteType<DefaultViewHandler>().Scoped(ReuseScope.UnitOfWork);
                // Only the controller and navigator differ between modes. Every other registration
                // is the same.
                if (!isSilent)
                {
                    Log.Debug("Not silent, registering UI classes");
                    c.Register<IWizardController>().FromConcreteType<WizardController>().Scoped(ReuseScope.UnitOfWork);
                    c.Register<IWizardNavigator>().FromConcreteType<DefaultWizardNavigator>().Scoped(ReuseScope.UnitOfWork);
                }
                else
                {
                    Log.Debug("Silent, registering non-UI classes");
                    c.Register<IWizardController>().FromConcreteType<SilentWizardController>().Scoped(ReuseScope.UnitOfWork);
                    c.Register<IWizardNavigator>().FromConcreteType<SilentWizardNavigator>().Scoped(ReuseScope.UnitOfWork);
                }

                c.Register<IWizardPaneFactory>().FromConcreteType<WizardPaneFactory>().Scoped(ReuseScope.UnitOfWork);
                c.Register<IViewModelManager>().FromConcreteType<ViewModelManager>().Scoped(ReuseScope.UnitOfWork);
                c.Register<IWizardConfiguration>().FromConcreteType<WizardConfiguration>();
                c.Register<ISequenceConfiguration>().FromConcreteType<SequenceConfiguration>();

                // The wizard commands are registered as concrete types so they can be resolved
                // directly.
                c.RegisterConcreteService<NextWizardPaneCommand>();
                c.RegisterConcreteService<PreviousWizardPaneCommand>();
                c.RegisterConcreteService<ExitInstallCommand>();
                c.RegisterConcreteService<RestartInstallCommand>();
                c.RegisterConcreteService<StartInstallCommand>();
                c.RegisterConcreteService<ApplyCommand>();
            });

            // Silent runs skip this, so their view handler gets no default dispatcher here.
            if (!isSilent)
            {
                Log.Info("Retrieving and storing default viewhandler / dispatcher");
                var viewHandler = container.Resolve<IViewHandler>();
                // Without a dispatcher argument, the calling thread's dispatcher is used.
                // InstallerCoreBase.Start always passes the application's dispatcher.
                if (dispatcher == null)
                {
                    viewHandler.DefaultDispatcher = Dispatcher.CurrentDispatcher;
                }
                else
                {
                    viewHandler.DefaultDispatcher = dispatcher;
                }

                // Repeats the assignment made in InstallerCore's static constructor, using the
                // container passed in.
                ViewModelManagerFactory.Container = container;
            }
        }
    }
}
