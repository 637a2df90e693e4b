using System;
using System.Collections.Generic;
using System.IO;
using ZalriNia.Utilities.NativeWrappers;

namespace ZalriNia.Installer.Bootstrapper
{
    // Simple ini file parser reads "Bootstrapper" section only and parses key/value pairs for the keys of interest
    // Values are cached and passed on the IInstallerCore
    public class UnattendedFileLoader : IUnattendedFileLoader
    {
        static readonly ZalriNia.Logger.ILoggerEx
            Log = Logger.LogManager.GetLogger("UnattendedFile");

        readonly Dictionary<string, string>
           _items = new Dictionary<string, string>();

        /// <summary>
        /// Only these keys are read from the section, and the same names become the installer
        /// variable names.
        /// </summary>
        static readonly string[]
            KeyIndex = new[]
        {
            "INSTALLDIR",
            "ADMINISTRATOR_EMAIL",
            "SERIAL_NUMBER",
            "WEBSITE_ADDRESS",
            "WEBSITE_NUMBER", 
            "WEBSITE_CFG_VDIR" , 
            "WEBSITE_RSS_VDIR" ,
            "LOCALDOMAINSLIST"
        };

        public void Load(string filename)
        {
            // Checked first so a missing file fails with FileNotFoundException naming the path.
            if (!File.Exists(filename))
                throw new FileNotFoundException("Unattended answer file not found", filename);

            var ini = new IniFile(filename);
            Load(ini);
        }

        // Loads & caches values for each key
        public void Load(IniFile iniFile)
        {
            Log.Info("Caching INI file key/value pairs");
            var section = iniFile["Bootstrapper"];

            foreach (var key in KeyIndex)
            {
                try
                {
                    Log.Info("Loading value for [{0}]", key);
                    // Access key, which will throw an ArgumentOutOfRangeException
                    // Exception can be safely ignored as it means key not found
                    var value = section[key];

                    // Empty values are dropped, so Apply never sets a variable to an empty string.
                    if (string.IsNullOrEmpty(value))
                        continue;
                    // Assigning by index means a second Load overwrites earlier values for the
                    // same key.
                    _items[key] = value;
                }
                catch (ArgumentOutOfRangeException)
                {
                    Log.Info("Key [{0}] not found", key);
                }
            }
            Log.Info("Done loading unattended file");
        }

        // Sets IInstallerCore value for each key
        public void Apply(IInstallerCore installer)
        {
            Log.Info("Applying unattended file overrides");
            // Only keys found with a value are set; every other variable keeps its current value.
            foreach (var item in _items)
            {
                // The serial number is masked only in the log; the real value is still passed on.
                var shownValue = item.Key == "SERIAL_NUMBER" ? "********" : item.Value;
                Log.Info("Setting [{0}] = [{1}]", item.Key, shownValue);
                installer.SetStringVariable(item.Key, item.Value);
            }
            Log.Info("Done applying unattended file overrides");
        }

    }
}
