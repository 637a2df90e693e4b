/*
 * On apply completion, asks the engine to restart the machine by setting the result to Restart
 * whenever the reported restart state is anything but None.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using ZalriNia.Installer.Bootstrapper.Ux;

namespace ZalriNia.Installer.Bootstrapper.Commands
{
  public class RestartInstallCommand : BaseCommand<ApplyCompleteEventArgs>
  {
    public override void Execute(ApplyCompleteEventArgs parameter)
    {
      Log.Info("Checking if a restart is necessary [{0}][{1}]...", parameter.Restart, parameter.Status);
      if (parameter.Restart != ApplyRestart.None)
      {
        Log.Info("Restarting machine ...");
        parameter.Result = Result.Restart;
      }
    }
  }
}
