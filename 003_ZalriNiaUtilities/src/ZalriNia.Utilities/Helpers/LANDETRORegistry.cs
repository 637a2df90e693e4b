using System;
using Microsoft.Win32;

namespace ZalriNia.Utilities
{
    /// <summary>
    /// Helper class to read registry key and values depending on the bitness of the application
    /// </summary>
    public class LANDETRORegistry
    {
        private RegistryKey regKey;

        /// <summary>
        /// Constructor that reads registry.ini for the HKLM registry key and opens it
        /// </summary>
        /// <param name="reginifile"></param>
        public LANDETRORegistry(string reginifile, string iniKey = "usekey")
        {
            IniFile iniFile = new IniFile(reginifile);
            iniFile.Section = "registrykey";
            string regKeyPath = iniFile.GetStrVal(iniKey, "");

            RegistryView RegistryBitness;
            if (regKeyPath.IndexOf("WOW6432Node", StringComparison.OrdinalIgnoreCase) >= 0) 
            {
                // we are 32 bit accessing registry.ini in a Win64 registry
                RegistryBitness = Microsoft.Win32.RegistryView.Registry64;
            }
            else
            {
                // we are 32 bit accessing 32 bit keys
                RegistryBitness = Microsoft.Win32.RegistryView.Registry32;
            }

            // Open registry
            RegistryKey baseRegistryKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryBitness);
            regKey = baseRegistryKey.OpenSubKey(regKeyPath);

        }

        /// <summary>
        /// Note: does not open the key. It assumes the method being called will close it, too.
        /// 
        /// If relPath is "", then it returns the registry key value. 
        /// If relPath is mentioned then it will get that sub key 'under' the registry key value
        /// </summary>
        /// <param name="relPath"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public int GetIntVal(string relPath, string key)
        {
            RegistryKey regSubKeyToUse = null;

            if (relPath != "")
            {
                regSubKeyToUse = regKey.OpenSubKey(relPath);
            }
            else
            {
                regSubKeyToUse = regKey;
            }

            return (int)regSubKeyToUse.GetValue(key);
        }

        /// <summary>
        /// Does not open the key. It assumes the method being called will close it, too.
        /// </summary>
        /// <param name="relPath"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetStringVal(string relPath, string key)
        {
            RegistryKey regSubKeyToUse = null;

            if (relPath != "")
            {
                regSubKeyToUse = regKey.OpenSubKey(relPath);
            }
            else
            {
                regSubKeyToUse = regKey;
            }

            return regSubKeyToUse.GetValue(key).ToString();
        }
    } 
}
