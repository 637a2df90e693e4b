/*
 * Captures the bootstrapper Command's arguments, action, display level, layout directory and
 * relation once, at construction. It then maps the launch action onto an installer mode.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ZalriNia.Installer.Bootstrapper
{
    /// <summary>
    /// Basic bootstrapper argument parser
    /// </summary>
    internal class LaunchConfiguration : IBootstrapperLaunchConfiguration
    {
        readonly string[] _commandLineArgs;
        public LaunchAction Action { get; set; }

        public Display DisplayLevel { get; set; }
        public string LayoutDirectory { get; set; }
        public RelationType Relation { get; set; }

        public InstallerMode Mode { get; set; }

        public LaunchConfiguration(Command bootstrapperCommand)
        {
            _commandLineArgs = bootstrapperCommand.GetCommandLineArgs();
            Action = bootstrapperCommand.Action;
            DisplayLevel = bootstrapperCommand.Display;
            LayoutDirectory = bootstrapperCommand.LayoutDirectory;
            Relation = bootstrapperCommand.Relation;

            // Only Install, Modify and Uninstall set Mode, with Modify becoming Maintenance. Any
            // other action leaves Mode at the enum's default value unless a caller sets it
            // afterwards.
            switch (Action)
            {
                case LaunchAction.Install:
                    Mode = InstallerMode.Install;
                    break;
                case LaunchAction.Modify:
                    Mode = InstallerMode.Maintenance;
                    break;
                case LaunchAction.Uninstall:
                    Mode = InstallerMode.Uninstall;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns the array reference captured at construction, not a copy, so changes a caller
        /// makes to it show up in later calls.
        /// </summary>
        public string[] GetCommandLine()
        {
            return _commandLineArgs;
        }
    }
}
