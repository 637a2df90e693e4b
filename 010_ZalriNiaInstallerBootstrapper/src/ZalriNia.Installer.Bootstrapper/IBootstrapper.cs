/*
 * Declares a bootstrapper UI contract: show or prepare it from a container with launch settings,
 * then navigate to progress and completion views that return IApplyProgress and IApplyComplete
 * objects.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using ZalriNia.Utilities.Composition;

namespace ZalriNia.Installer.Bootstrapper
{
   public interface IBootstrapper
    {
       void Show(IContainer container);

        void Prepare(IContainer container, IBootstrapperLaunchConfiguration launchConfiguration);

        IApplyProgress NavigateToProgressView(IContainer container);

        IApplyComplete NavigateToSetupCompleteView(IContainer container, LaunchAction plannedAction, int status, ApplyRestart restart);
    }
}
