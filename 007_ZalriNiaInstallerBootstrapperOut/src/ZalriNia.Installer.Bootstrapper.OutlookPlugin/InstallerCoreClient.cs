/*
 * Builds and drives the Outlook plug-in installer's WPF wizard. Prepare comes first: it registers
 * commands and services in the container, loads the localization dictionaries, chooses the first
 * pane of the install and uninstall sequences from Outlook detection and the user's privileges,
 * and sets the starting mode. Launch then either shows the main window or loads the first pane and
 * steps through the wizard unattended. The Navigate methods and UpdateProgress respond during
 * apply by moving the wizard to progress, completion, failure or cancellation panes, resolving the
 * wizard objects from the container.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceModel;
using System.Windows;
using ZalriNia.Installer.Bootstrapper.OutlookPlugin.Utils;
using ZalriNia.Installer.Bootstrapper.OutlookPlugin.Utils.Commands;
using ZalriNia.Installer.Bootstrapper.OutlookPlugin.ViewModels;
using ZalriNia.Installer.Bootstrapper.OutlookPlugin.Views.Panes;
using ZalriNia.Installer.Bootstrapper.Commands;
using ZalriNia.Installer.Bootstrapper.Ux.ViewModelling;
using ZalriNia.Installer.Bootstrapper.Wizard;
using ZalriNia.Installer.Bootstrapper.Wizard.StandardModels;
using ZalriNia.Logger;
using ZalriNia.Utilities.Composition;
using ZalriNia.Utilities.Identity;
using ZalriNia.Utilities.NativeWrappers;
using ZalriNia.Utilities.WPF.Localization;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using SecurityIdentifier = ZalriNia.Utilities.Identity.SecurityIdentifier;

namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin
{
    public class InstallerCoreConfigurator : Application, IBootstrapperUserInterface
    {
        private static readonly ILoggerEx Log = LogManager.GetLogger("InstallerCore");

        /// <summary>
        /// Returns true on OS version 6.0 and later without checking the token. Below that, the
        /// user must belong to the built-in Administrators or Power Users group.
        /// </summary>
        private bool CheckPowerUserPrivilges()
        {
            OperatingSystem osInfo = Environment.OSVersion;
            // Major and minor are folded into one number, so 6.1 gives 601 and 5.1 gives 501. The
            // 600 threshold therefore orders versions correctly while the minor number stays below
            // 100.
            int osVersion = osInfo.Version.Major*100 + osInfo.Version.Minor;
            if (osVersion >= 600) // Windows Vista or later
                return true;
            
            // xp version - validate if they are not admin or power user
            var sids = new[]
                           {
                               SecurityIdentifier.CreateWellKnownSid(WellKnownSidType.BuiltinAdministratorsSid),
                               SecurityIdentifier.CreateWellKnownSid(WellKnownSidType.BuiltinPowerUsersSid)
                           };
            // Any stops at the first group that reports membership, so Power Users is checked only
            // when the Administrators check does not succeed with membership.
            bool isAllowed = sids.Any(
                sid =>
                {
                    bool isMember;
                    bool successful = Authorization.TryCheckTokenMembership(sid.GetSecurityIdentifier(), out isMember);
                    if (successful)
                        Log.Info("AdministrativeCheckResult: [{0}] IsMember: {1}", sid.Name, isMember);
                    else
                        Log.Info("AdministrativeCheckResult: [{0}] Failed [{1}]", sid.Name, Marshal.GetLastWin32Error());
                    // A failed membership query is logged with the last Win32 error and counts as
                    // not a member, so a failure never grants access.
                    return successful ? isMember : false;                 
                });
            return isAllowed;
        }

        public void Prepare(IContainer container, IBootstrapperLaunchConfiguration launchConfiguration)
        {
            container.Setup(
                c =>
                    {
                        // Commands are registered by concrete type. The two services map
                        // interfaces to implementations, which lets IOutlookDetection be resolved
                        // a few lines below.
                        c.Register<LaunchFailureLogsCommand>();
                        c.Register<CustomStartInstallCommand>();
                        c.Register<ViewLicenseAgreementCommand>();

                        c.Register<IOutlookDetection>().FromConcreteType<OutlookDetection>();
                        c.Register<IRequirementsSearcher>().FromConcreteType<RequirementsSearcher>();
                    });

            var controller = container.Resolve<IWizardController>();
            var mgr = container.Resolve<IViewModelManager>();
            var core = container.Resolve<IInstallerCore>();

            var outlookDetection = container.Resolve<IOutlookDetection>();
            // A true result is treated as Outlook being absent and sends the install sequence to
            // the not-detected pane.
            bool outlookMissing = outlookDetection.DetectOutlook();
            
            Log.Info("Registering english localization dictionary");
            // English is registered from the executing assembly first, then each discovered
            // satellite culture in turn.
            var englishDictionary = ResourcesSatelliteLocalizationDictionary.Create(Assembly.GetExecutingAssembly(), new CultureInfo("en"));
            LocalizationCore.RegisterDictionary(new CultureInfo("en"), englishDictionary);
            var satellites = ResourcesSatelliteLocalizationDictionary.DiscoverSatellites();
            foreach (var dictionary in satellites)
            {
                Log.Info("Registering '{0}' localization dictionary", dictionary.Culture);
                LocalizationCore.RegisterDictionary(dictionary.Culture, dictionary);
            }

            controller.Configure(
                config =>
                    {
                        // Panes are discovered both in the assembly that holds the standard
                        // progress view model and in this assembly.
                        config.UseDefaultProgressModelWith<InstallProgressPane>();
                        config.DiscoverPanesInAssembly(typeof(ApplyProgressViewModel).Assembly);
                        config.DiscoverPanesInAssembly(Assembly.GetExecutingAssembly());

                        // The privilege check runs inside Configure. Without the required rights,
                        // both the install and uninstall sequences open on the standard-user error
                        // pane instead of their normal first panes.
                        if ( CheckPowerUserPrivilges() ) 
                        {                           
                            if ( outlookMissing )
                            {
                                config.AddSequence(InstallerMode.Install).FirstPane<OfficeOutlookNotDetectedViewModel>();
                            }
                            else
                            {
                                config.AddSequence(InstallerMode.Install).FirstPane<LangSelectAndLicenseAgreementViewModel>();
                            }
                            
                            config.AddSequence(InstallerMode.Uninstall).FirstPane<UninstallConfirmationViewModel>();
                        }
                        else
                        {
                            config.AddSequence(InstallerMode.Install).FirstPane<StandardUserErrorViewModel>();
                            config.AddSequence(InstallerMode.Uninstall).FirstPane<StandardUserErrorViewModel>();
                        }
                    });

            var installerCore = container.Resolve<IInstallerCore>();
            // The lookup uses the same MSI name that InstallerCore compares during detection. A
            // null entry is handled by the check below.
            PackageInformation spamTagPackage = installerCore.Packages["LANDETROZalriNiaSpamTag.msi"];

            // A present spam-tag package forces uninstall mode whatever the launch configuration
            // asked for. Otherwise the launch configuration's mode is kept.
            controller.Mode = spamTagPackage != null && spamTagPackage.State == PackageState.Present ? 
                              InstallerMode.Uninstall : launchConfiguration.Mode;
        }

        public IApplyProgress NavigateToProgressView(IContainer container)
        {
            Log.Info("Switching to progress pane");
            var navigator = container.Resolve<IWizardNavigator>();
            return navigator.NavigateTo<ApplyProgressViewModel>();
        }

        /// <summary>
        /// A nonzero status takes precedence and shows the failure pane even in uninstall mode.
        /// With status 0, the current wizard mode picks between the uninstall-complete and
        /// install-complete panes.
        /// </summary>
        public IApplyComplete NavigateToSetupCompleteView(IContainer container, LaunchAction plannedAction, int status, ApplyRestart restart)
        {
            var navigator = container.Resolve<IWizardNavigator>();
            var controller = container.Resolve<IWizardController>();

            if (status != 0)
            {
                Log.Info("Something failed during installation, show failure view");
                return navigator.NavigateTo<SetupFailedViewModel>();
            }

            if (controller.Mode == InstallerMode.Uninstall)
            {
                Log.Info("Switching to uninstall complete pane");
                return navigator.NavigateTo<UninstallCompleteViewModel>();
            }

            Log.Info("Switching to setup complete pane");
            return navigator.NavigateTo<InstallCompleteViewModel>();
        }

        public void Show(IContainer container)
        {
            var controller = container.Resolve<IWizardController>();
            var mgr = container.Resolve<IViewModelManager>();

            // The main window model holds the wizard controller, and it is made the controller's
            // pane host before the window is shown, so panes load into this window.
            var window = mgr.CreateViewModel<MainWindowViewModel>(
                model => model.Wizard = controller);

            controller.PaneHost = window;

            // The view resolved for the model must be a WPF Window, or this cast throws.
            var windowView = (Window)mgr.GetViewFor(window);
            windowView.DataContext = window;
            windowView.Show();
        }

        public void Launch(IContainer container, IBootstrapperLaunchConfiguration launchConfiguration)
        {
            // Only Display.Full shows the window. Any other display level loads the first pane of
            // the current mode and then runs every Next step without user input.
            if (launchConfiguration.DisplayLevel == Display.Full)
            {
                Show(container);
                return;
            }

            Log.Info("Running the wizard unattended");
            NavigateToFirstPane(container, launchConfiguration);
            container.Resolve<IWizardController>().ExecuteAllNext();
        }

        public void NavigateToFirstPane(IContainer container, IBootstrapperLaunchConfiguration launchConfiguration)
        {
            var controller = container.Resolve<IWizardController>();

            Log.Info("Switching to the first pane of [{0}]", controller.Mode);
            // FirstPanes is keyed by mode and filled by the AddSequence calls in Prepare, so this
            // relies on Prepare having run and on the mode chosen there.
            controller.LoadPane(controller.FirstPanes[controller.Mode]);
        }

        public IApplyComplete NavigateToSetupCancelledView(IContainer container)
        {
            Log.Info("Switching to setup cancelled pane");
            var navigator = container.Resolve<IWizardNavigator>();
            return navigator.NavigateTo<SetupCancelledViewModel>();
        }

        public void UpdateProgress(IContainer container, string packageId, int overallPercentage, int progressPercentage)
        {
            // Progress is written only when the current pane implements IApplyProgress; otherwise
            // the update is dropped. The pane receives the overall percentage.
            var progress = container.Resolve<IWizardController>().CurrentPane as IApplyProgress;
            if (progress != null)
            {
                progress.Progress = overallPercentage;
            }
        }
    }
}
