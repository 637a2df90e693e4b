using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(ZalriNia.Installer.Bootstrapper.OutlookPlugin.OutlookPluginBootstrapper))]

namespace ZalriNia.Installer.Bootstrapper.OutlookPlugin
{
    /// <summary>
    /// The bootstrapper application Burn loads for the Outlook plug-in bundle (named by BootstrapperCore.config):
    /// the bridge from the engine to the plug-in's installer core.
    /// </summary>
    public class OutlookPluginBootstrapper : BootstrapperApplicationBridge<InstallerCore>
    {
    }
}
