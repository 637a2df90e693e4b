/*
 * Connects the WiX bootstrapper bridge to a WPF user interface of type TBootstrapper. Initialize
 * stores the bridge, and the command methods forward to it, so they depend on Initialize having
 * run first. Start then creates the UI and its Application, registers services in the shared
 * container through InstallerCoreSetup, stores the launch configuration and calls the abstract
 * Setup. StartUserInterface, BeginUserInteraction or BeginSilently bring up panes, and Run enters
 * the WPF message loop. Engine callbacks either update the package table or push messages and
 * progress onto the UI thread through the resolved IViewHandler.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using ZalriNia.Installer.Bootstrapper.Ux.ViewModelling;
using Container = ZalriNia.Utilities.Composition.Container;
using IContainer = ZalriNia.Utilities.Composition.IContainer;
using ILogger = ZalriNia.Logger.ILoggerEx;
using LogManager = ZalriNia.Logger.LogManager;

namespace ZalriNia.Installer.Bootstrapper
{
    /// <summary>
    /// TBootstrapper needs a public parameterless constructor because Start creates it with new.
    /// </summary>
    public abstract class InstallerCoreBase<TBootstrapper> : IBootstrapperBridgeSink, IInstallerCore
        where TBootstrapper: IBootstrapperUserInterface, new()
    {
        /// <summary>
        /// Static, so the replacement logger assigned in Initialize applies to every instance of
        /// every derived type.
        /// </summary>
        protected static ILogger Log = LogManager.GetLogger("InstallerCore");

        protected IBootstrapperUserInterface _userInterface;
        /// <summary>
        /// Keyed by package id. RegisterPackage fills it, and the detection callbacks update
        /// entries already in it.
        /// </summary>
        private readonly WixPackageInformationCollection _packages = new WixPackageInformationCollection();
        
        private IBootstrapperLaunchConfiguration _launchConfiguration;

        /// <summary>
        /// Set only by NavigateToProgressView. The progress callbacks dereference it on the UI
        /// thread, so the progress view must be shown before they arrive.
        /// </summary>
        private IApplyProgress _applyProgress;
        private IApplyComplete _applyComplete;

        private IBootstrapperBridge _bridge;
        private Application _app;

        private LaunchAction _plannedAction;

        protected InstallerCoreBase()
        {
        }

        #region Commands
        public void Plan(LaunchAction launchAction)
        {
            // The action is stored before forwarding so PlannedAction reports the requested action
            // while the bridge plans.
            _plannedAction = launchAction;
            _bridge.Plan(launchAction);
        }

        public void Quit(int exitCode = 0)
        {
            _bridge.Quit(exitCode);
        }

        public void Cancel()
        {
            _bridge.Cancel();
        }

        public string GetStringVariable(string name)
        {
            return _bridge.GetStringVariable(name);
        }

        public void SetStringVariable(string name, string value)
        {
            _bridge.SetStringVariable(name, value);
        }

        public bool TryGetStringVariable(string name, out string value)
        {
            return _bridge.TryGetStringVariable(name, out value);
        }

        public long GetIntegerVariable(string name)
        {
            return _bridge.GetIntegerVariable(name);
        }

        public void SetIntegerVariable(string name, long value)
        {
            _bridge.SetIntegerVariable(name, value);
        }

        public bool TryGetIntegerVariable(string name, out long value)
        {
            return _bridge.TryGetIntegerVariable(name, out value);
        }

        public Version GetVersionVariable(string name)
        {
            return _bridge.GetVersionVariable(name);
        }

        public string FormatString(string originalString)
        {
            return _bridge.FormatString(originalString);
        }

        public bool EvaluateCondition(string condition)
        {
            return _bridge.EvaluateCondition(condition);
        }
        #endregion

        public IWixPackageInfo Packages
        {
            get { return _packages; }
        }

        public DetectedBundle DetectedBundle
        {
            get; private set;
        }

        /// <summary>
        /// Every instance reads the single static container from InstallerCore, so registrations
        /// made by InstallerCoreSetup are shared.
        /// </summary>
        protected IContainer Container
        {
            get { return InstallerCore.Container; }
        }

        public string LicenseKeyArg { get; set; }

        public IBootstrapperUserInterface UserInterface
        {
            get { return _userInterface; }
        }

        public IBootstrapperLaunchConfiguration LaunchConfiguration
        {
            get { return _launchConfiguration; }
        }

        public LaunchAction PlannedAction
        {
            get { return _plannedAction; }
        }

        public virtual void NotifyMsiActionStart(string actionName, string description)
        {
            // A blank description falls back to the action name. For example, an action
            // "InstallFiles" with an empty description shows "InstallFiles" as the message.
            if (string.IsNullOrWhiteSpace(description))
            {
                description = actionName;
            }
            var vh = Container.Resolve<IViewHandler>();
            vh.InvokeOnUiThread((msg) => {
                // The file name is cleared on each new action so the previous action's last file
                // does not stay on screen.
                _applyProgress.Filename = string.Empty;
                _applyProgress.Message = msg;
            }, description);
        }

        public virtual void NotifyMsiActionData(string data0)
        {
            var vh = Container.Resolve<IViewHandler>();
            vh.InvokeOnUiThread((msg) => {
                _applyProgress.Filename = data0;
            }, data0);
        }

        public virtual void NotifyFileInstallation(string name, int size, string destinationPath)
        {
            var vh = Container.Resolve<IViewHandler>();
            vh.InvokeOnUiThread((msg) => {
                // The anonymous object carries size and destination as well, but only Filename
                // reaches the progress view.
                return _applyProgress.Filename = msg.Filename;
            }, new { Filename = name, Size = size, DestinationPath = destinationPath });
        }

        public virtual void NotifyProgressUpdate(int overallPercentage, string packageId, int progressPercentage)
        {
            var vh = Container.Resolve<IViewHandler>();
            // Only the overall percentage is shown. The package id and per-package percentage are
            // not used.
            vh.InvokeOnUiThread(() => {_applyProgress.Progress = overallPercentage; });
        }

        public virtual void NotifyPayloadResolutionUpdate(string payloadId, string packageOrContainerId, string downloadSource, string localSource) { }

        public virtual void Shutdown()
        {
        }

        public void Run()
        {
            // Application.Run blocks on this thread until the application shuts down.
            _app.Run();
        }

        public void StartUserInterface(IBootstrapperLaunchConfiguration launchConfiguration)
        {
            Log.Info("StartUserInterface() >>");
            var vh = Container.Resolve<IViewHandler>();
            // LaunchUI must run on the UI dispatcher because it creates and shows WPF windows.
            vh.InvokeOnUiThread(() => LaunchUI(launchConfiguration));
        }

        public virtual void NavigateToProgressView()
        {
            var vh = Container.Resolve<IViewHandler>();
            vh.InvokeOnUiThread(() => {
                _applyProgress = _userInterface.NavigateToProgressView(Container);
            });
        }

        public virtual void NavigateToSetupCompleteView(LaunchAction plannedAction, int status, ApplyRestart restart)
        {
            var vh = Container.Resolve<IViewHandler>();
            Log.Info("Building Setup Complete Data");
            vh.InvokeOnUiThread(() => {
                _applyComplete = _userInterface.NavigateToSetupCompleteView(Container, plannedAction, status, restart);
                // A null result means the UI supplies no complete pane, so there is nothing to
                // fill in.
                if (_applyComplete == null)
                {
                    return;
                }

                // Only status 0 counts as success; any other status code marks the run
                // unsuccessful.
                _applyComplete.Successful = status == 0;
                _applyComplete.RestartNeeded = restart != ApplyRestart.None;
                // Install and uninstall flags come from the launch mode, not from the
                // plannedAction argument.
                _applyComplete.IsInstall = this.LaunchConfiguration.Mode == InstallerMode.Install;
                _applyComplete.IsUninstall = this.LaunchConfiguration.Mode == InstallerMode.Uninstall;
            });

            // When the display level is not Full, InstallerCoreSetup registered
            // SilentWizardController, so this resolves the silent controller.
            if (LaunchConfiguration.DisplayLevel != Display.Full)
            {
                // unattended: the complete pane's Finish ends the run
                Container.Resolve<Wizard.IWizardController>().ExecuteAllNext();
            }
        }

        public virtual void NavigateToSetupCancelledView(LaunchAction plannedAction, int status, ApplyRestart restart)
        {
            var vh = Container.Resolve<IViewHandler>();
            Log.Info("Building Setup Cancelled Data");
            vh.InvokeOnUiThread(() => {
                // The cancelled pane receives no planned action, but its result gets the same four
                // fields as the complete pane.
                _applyComplete = _userInterface.NavigateToSetupCancelledView(Container);
                if (_applyComplete == null)
                {
                    return;
                }

                _applyComplete.Successful = status == 0;
                _applyComplete.RestartNeeded = restart != ApplyRestart.None;
                _applyComplete.IsInstall = this.LaunchConfiguration.Mode == InstallerMode.Install;
                _applyComplete.IsUninstall = this.LaunchConfiguration.Mode == InstallerMode.Uninstall;
            });
        }

        public virtual void RegisterPackage(string packageId, PackageInformation packageInformation)
        {
            // Dictionary.Add throws ArgumentException if the same package id is registered twice.
            _packages.Add(packageId, packageInformation);
        }

        public void Start(IBootstrapperLaunchConfiguration launchConfiguration)
        {
            _userInterface = new TBootstrapper();
            // If the UI type does not derive from Application, a plain Application is created so
            // Run still has a message loop and dispatcher.
            _app = _userInterface as Application;
            if (_app == null)
            {
                Log.Info("UI Component is not an Application ...");
                _app = new Application();
            }

            // Logs whether the calling thread's dispatcher is the application's dispatcher.
            Log.Info("Dispatcher state = {0}", (Dispatcher.CurrentDispatcher == _app.Dispatcher));

            Log.Info("Setting up container");
            // Silent means any display level other than Full. The application's dispatcher is
            // passed so the view handler marshals calls onto it.
            new InstallerCoreSetup().Execute(Container, this, launchConfiguration.DisplayLevel != Display.Full, _app.Dispatcher);

            // Stored after container setup and before Setup, so Setup and later reads of
            // LaunchConfiguration see it.
            _launchConfiguration = launchConfiguration;
            Setup(launchConfiguration);
        }

        public abstract void NotifyEnvDetectionComplete(IBootstrapperLaunchConfiguration launchConfiguration);

        public abstract void NotifyEnvDetectionBegin();

        public virtual void BeginUserInteraction(IBootstrapperLaunchConfiguration launchConfiguration)
        {
            Log.Info("InstallerCore::BeginUserInteraction() >> ");
            // Interactive runs set QUIET_MODE to 0; BeginSilently sets it to 1.
            SetIntegerVariable("QUIET_MODE", 0);
            
            string transformId;
            // TRANSFORMID is treated as a culture name. Unlike in LaunchUI, this call is not
            // wrapped, so a CultureNotFoundException from CultureInfo reaches the caller.
            if (TryGetStringVariable("TRANSFORMID", out transformId))
            {
                Log.Info("Trying to switch UI dictionary to '{0}'", transformId);
                Utilities.WPF.Localization.LocalizationCore.SwitchDictionary(new CultureInfo(transformId));
            }
            else
            {
                Log.Warn("Language choice not found in engine");
            }

            var vh = Container.Resolve<IViewHandler>();
            vh.InvokeOnUiThread(() => {
                _userInterface.NavigateToFirstPane(Container, launchConfiguration);
            });

            Log.Info("InstallerCore::BeginUserInteraction() << ");
        }

        public abstract void Setup(IBootstrapperLaunchConfiguration launchConfiguration);

        public void ProcessPackageDetection(string packageId, PackageState state)
        {
            // Detection results for ids never registered are only logged.
            if (_packages.ContainsKey(packageId))
            {
                Log.Info("InstallerCore::ProcessPackageDetection() - {0} [{1}]", packageId, state);
                var package = _packages[packageId];
                package.State = state;
            }
            else
            {
                Log.Info("InstallerCore::ProcessPackageDetection() - not found");
            }
        }

        public void ProcessBundleDetection(RelationType relationType, RelatedOperation operation, string detectedProductCode, Version detectedVersion)
        {
            // Each call replaces the previous value, so only the last related bundle reported is
            // kept.
            DetectedBundle = new DetectedBundle()
            {
                DetectedVersion = detectedVersion, 
                Operation = operation
            };
        }

        public virtual void NotifyPackageDetectionUpdate(string packageId, PackageState state)
        {
            
        }

        public virtual void NotifyDetectionOfRelatedMsiPackage(string packageId, RelatedPackageInfo relatedPackageInfo)
        {
            // Related MSI packages for unregistered ids are ignored.
            if (_packages.ContainsKey(packageId))
            {
                var package = _packages[packageId];
                package.RelatedPackage = relatedPackageInfo;
            }
        }

        public virtual void NotifyPackageExecution(string packageId)
        {
            // Falls back to the raw id. For example, an unregistered "Pkg1" is shown as "Pkg1",
            // while a registered package shows its DisplayName.
            var actionString = packageId;
            if (_packages.ContainsKey(packageId))
            {
                actionString = _packages[packageId].DisplayName;
            }

            var vh = Container.Resolve<IViewHandler>();
            vh.InvokeOnUiThread((msg) => _applyProgress.Message = msg, actionString);
        }

        public virtual void Initialize(IBootstrapperBridge bridge)
        {
            _bridge = bridge;
            // Replaces the static logger shared by all instances.
            Log = LogManager.GetLogger("WixBootstrapperBridge");
        }

        /// <summary>
        /// Runs Prepare, then the language switch, then Launch. Prepare and Launch get the
        /// LaunchConfiguration property stored by Start. Their failures are logged and rethrown,
        /// while a language failure is only logged so the UI still launches in its default
        /// dictionary.
        /// </summary>
        private void LaunchUI(IBootstrapperLaunchConfiguration launchConfiguration)
        {
            Log.Info("Preparing Silent bootstrapper ... ");
            try
            {
                _userInterface.Prepare(Container, LaunchConfiguration);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to prepare bootstrapper UI: {0}", ex);
                // Rethrowing with throw keeps the original stack trace.
                throw;
            }

            try
            {
                string transformId;
                if (TryGetStringVariable("TRANSFORMID", out transformId))
                {
                    Log.Info("Trying to switch UI dictionary to '{0}'", transformId);
                    Utilities.WPF.Localization.LocalizationCore.SwitchDictionary(new CultureInfo(transformId));
                }
                else
                {
                    Log.Warn("Language choice not found in engine");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to switch dictionaries: " + ex);
            }

            try
            {
                _userInterface.Launch(Container, LaunchConfiguration);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to show bootstrapper UI: {0}", ex);
                throw;
            }
            Log.Info("Preparing bootstrapper UI ... done");
        }

        public virtual void BeginSilently(IBootstrapperLaunchConfiguration launchConfiguration)
        {
            // Unlike StartUserInterface, LaunchUI runs here on the calling thread, without going
            // through the view handler.
            SetIntegerVariable("QUIET_MODE", 1);

            LaunchUI(launchConfiguration);
        }
    }
}
