using System;

namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin
{
    public class InstallerCore : InstallerCoreBase<InstallerCoreConfigurator>
    {
        public override void NotifyPackageDetectionUpdate(
            string packageId,
            Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PackageState state)
        {
            base.NotifyPackageDetectionUpdate(packageId, state);
            var wizardController = Container.Resolve<Wizard.IWizardController>();
            bool isMsiPackage = "LANDETROZalriNiaSpamTag.msi".ToLower().Equals(packageId.ToLower());
            if (isMsiPackage && state == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PackageState.Present)
                wizardController.Mode = InstallerMode.Remove;
        }
    }
}
