using ZalriNia.Utilities.NativeWrappers;

namespace ZalriNia.Installer.Bootstrapper
{
    /// <summary>
    /// Loads the settings of an unattended answer file and hands them to the installer core.
    /// </summary>
    public interface IUnattendedFileLoader
    {
        void Load(string filename);

        /// <summary>
        /// Same as the path overload, but for an answer file that has already been parsed into an
        /// IniFile.
        /// </summary>
        void Load(IniFile iniFile);

        void Apply(IInstallerCore installer);
    }
}
