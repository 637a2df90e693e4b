/*
 * Read-only view of how the bootstrapper was launched: the requested action, display level, layout
 * directory, bundle relation, resolved InstallerMode and the raw command-line arguments.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ZalriNia.Installer.Bootstrapper
{
    public interface IBootstrapperLaunchConfiguration
    {
        LaunchAction Action { get; }

        Display DisplayLevel { get; }

        string LayoutDirectory { get; }

        RelationType Relation { get; }
		
		InstallerMode Mode { get; }

		string[] GetCommandLine();
	}
}
