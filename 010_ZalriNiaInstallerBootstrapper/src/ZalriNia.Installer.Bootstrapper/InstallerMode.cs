/*
 * The three kinds of run; wizard sequences, first panes and section lists are all keyed by these
 * values.
 */
namespace ZalriNia.Installer.Bootstrapper
{
	public enum InstallerMode
	{
		Install,
		Uninstall,
		Maintenance
	}
}
