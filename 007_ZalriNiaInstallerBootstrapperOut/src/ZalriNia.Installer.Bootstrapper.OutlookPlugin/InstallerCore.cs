/*
 * Logs the bootstrapper's detection and setup notifications for the Outlook plug-in installer.
 * When package detection reports the spam-tag MSI as present, it switches the wizard to uninstall
 * mode. The configurator class is passed as the base's generic argument.
 */
using System;

namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin
{
    public class InstallerCore : InstallerCoreBase<InstallerCoreConfigurator>
    {
        public override void NotifyPackageDetectionUpdate(
            string packageId,
            Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PackageState state)
        {
            // The base handling runs first; the mode switch below happens only after it returns.
            base.NotifyPackageDetectionUpdate(packageId, state);
            var wizardController = Container.Resolve<Wizard.IWizardController>();
            // The name is matched without regard to case by lowering both sides. A null packageId
            // would throw here.
            bool isMsiPackage = "LANDETROZalriNiaSpamTag.msi".ToLower().Equals(packageId.ToLower());
            if (isMsiPackage && state == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PackageState.Present)
                wizardController.Mode = InstallerMode.Uninstall;
        }

        public override void NotifyEnvDetectionBegin()
        {
            Log.Info("Detecting the plug-in packages");
        }

        public override void NotifyEnvDetectionComplete(IBootstrapperLaunchConfiguration launchConfiguration)
        {
            Log.Info("Detection complete, launch action [{0}]", launchConfiguration.Action);
        }

        public override void Setup(IBootstrapperLaunchConfiguration launchConfiguration)
        {
            Log.Info("Outlook plug-in installer set up for [{0}], display [{1}]", launchConfiguration.Mode, launchConfiguration.DisplayLevel);
        }
    }
}
