/*
 * Contract the installer core uses to drive the user interface. Every method takes the composition
 * IContainer as its first argument, so views and models can be resolved from it on each call.
 * Prepare and Launch also receive the launch configuration. The navigation methods return
 * IApplyProgress or IApplyComplete, so the caller can fill in progress or outcome after the view
 * has switched.
 */
using ZalriNia.Utilities.Composition;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ZalriNia.Installer.Bootstrapper
{
    public interface IBootstrapperUserInterface
    {
        void Launch(IContainer container, IBootstrapperLaunchConfiguration launchConfiguration);

        void Prepare(IContainer container, IBootstrapperLaunchConfiguration launchConfiguration);

        IApplyProgress NavigateToProgressView(IContainer container);

        IApplyComplete NavigateToSetupCompleteView(IContainer container, LaunchAction plannedAction, int status, ApplyRestart restart);

        IApplyComplete NavigateToSetupCancelledView(IContainer container);

        void NavigateToFirstPane(IContainer container, IBootstrapperLaunchConfiguration launchConfiguration);

        /// <summary>
        /// overallPercentage covers the whole apply, while progressPercentage covers only the
        /// package named by packageId.
        /// </summary>
        void UpdateProgress(IContainer container, string packageId, int overallPercentage, int progressPercentage);
    }
}
