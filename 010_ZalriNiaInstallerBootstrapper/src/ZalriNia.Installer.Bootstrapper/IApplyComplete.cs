/*
 * Settable outcome of a finished apply: whether it succeeded, whether a restart is needed, and
 * which kind of run it was.
 */
namespace ZalriNia.Installer.Bootstrapper
{
    public interface IApplyComplete
    {
		bool Successful { get; set; }
		bool RestartNeeded { get; set; }
		bool IsUninstall { get; set; }
		bool IsInstall { get; set; }
		bool IsMaintenance { get; set; }

    }
}
