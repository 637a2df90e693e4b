/*
 * Reads and writes INI values through the Win32 profile functions. One such file names a 32-bit
 * HKEY_LOCAL_MACHINE subkey, whose values are then read by relative path.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace ZalriNia.Reporting
{
    class IniFile
    {
        private string iniFileName;

        [DllImport("Kernel32.dll")]
        private static extern bool WritePrivateProfileString(string section, 
                        string key, string val, string filename);
                        
        [DllImport("Kernel32.dll")]
        private static extern int GetPrivateProfileInt(string section, 
                         string key, int dflt, string filename);
                         
        [DllImport("Kernel32.dll")]
        private static extern int GetPrivateProfileString(string section, 
                         string key, string dflt, System.Text.StringBuilder buf, 
                         int nBufLen, string filename);
                                    
        /// <summary>
        /// Every read and write goes to this section until Section is changed.
        /// </summary>
        private string currentSection = "Settings";
        
        public string Section
        {
            get { return currentSection; }
            set { currentSection = value; }
        }

        public IniFile(string fn)
        {
            iniFileName = fn;
        }

        /// <summary>
        /// Kernel32 returns dflt when the key or the file is absent.
        /// </summary>
        public int GetIntVal(string key, int dflt)
        {
            return GetPrivateProfileInt(currentSection, key, dflt, iniFileName);
        }

        public string GetStrVal(string key, string dflt)
        {
            // Values longer than 255 characters come back truncated, since the buffer holds 256
            // characters including the terminator.
            System.Text.StringBuilder strBuilder = new System.Text.StringBuilder(256);
            GetPrivateProfileString(currentSection, key, dflt, strBuilder, 
                                    strBuilder.Capacity, iniFileName);
            return strBuilder.ToString();
        }

        public void SetVal(string key, string val)
        {
            WritePrivateProfileString(currentSection, key, val, iniFileName);
        }

        public void SetVal(string key, int val) 
        {
            WritePrivateProfileString(currentSection, key, val.ToString(), iniFileName);
        }
    }

    class LANDETRORegistry
    {
        private Microsoft.Win32.RegistryKey regKey;

        /// <summary>
        /// Opens the subkey named by suitekey in the [registrykey] section of the given file, under
        /// the 32-bit registry view of HKEY_LOCAL_MACHINE. This lets 64-bit processes see the same
        /// keys as 32-bit ones.
        /// </summary>
        public LANDETRORegistry(string reginifile)
        {                        
            IniFile ini = new IniFile(reginifile);

            ini.Section = "registrykey";

            Microsoft.Win32.RegistryKey localKey_32 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            regKey = localKey_32.OpenSubKey(ini.GetStrVal("suitekey", ""));
        }

        /// <summary>
        /// An empty relPath reads from the suite key itself. The stored value is cast to int, so it
        /// must be a DWORD.
        /// </summary>
        public int GetIntVal(string relPath, string key)
        {
            Microsoft.Win32.RegistryKey k = null;
            
            if (relPath != "")
                k = regKey.OpenSubKey(relPath);
            else
                k = regKey;

            return (int)k.GetValue(key);
        }

        /// <summary>
        /// Does the same lookup as GetIntVal but converts any value type with ToString.
        /// </summary>
        public string GetStringVal(string relPath, string key)
        {
            Microsoft.Win32.RegistryKey k = null;
            if (relPath != "")
            {
                k = regKey.OpenSubKey(relPath);
            }
            else
                k = regKey;

            return k.GetValue(key).ToString();
        }
    }
}
