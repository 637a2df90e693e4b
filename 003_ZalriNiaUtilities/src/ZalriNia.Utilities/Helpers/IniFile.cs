/*
 * Reads and writes single keys in one section of an INI file through the Win32 private-profile
 * functions, so each call goes straight to the file on disk and nothing is cached. The Section
 * property picks the section that every later read and write uses, and it starts as "Settings".
 */
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalriNia.Utilities
{
    /// <summary>
    /// 
    /// INI file helper methods
    /// </summary>
    public class IniFile
    {
        public string Section
        {
            get { return currentSection; }
            // The new section applies only to calls made after it is set, so set it before reading
            // or writing.
            set { currentSection = value; }
        }

        private Hashtable settings = new Hashtable();
        private string iniFileName;
        private string currentSection = "Settings";

        public IniFile(string fn)
        {
            iniFileName = fn;
        }

        [DllImport("Kernel32.dll")]
        private static extern bool WritePrivateProfileString(string section, string key, string val, string filename);
        [DllImport("Kernel32.dll")]
        private static extern int GetPrivateProfileInt(string section, string key, int dflt, string filename);
        [DllImport("Kernel32.dll")]
        private static extern int GetPrivateProfileString(string section, string key, string dflt, StringBuilder buf , int nBufLen , string filename);

        /// <summary>
        /// GetPrivateProfileInt returns dflt when the section or key is missing.
        /// </summary>
        public int GetIntVal(string key, int dflt)
        {
            return IniFile.GetPrivateProfileInt(currentSection, key, dflt, iniFileName);
        }

        public string GetStrVal(string key, string dflt)
        {
            // Values longer than 255 characters come back cut short, because the API keeps the
            // last buffer slot for the terminating null.
            StringBuilder temp = new StringBuilder(256);
            IniFile.GetPrivateProfileString(currentSection, key, dflt, temp, temp.Capacity, iniFileName);
            return temp.ToString();
        }

        public void SetVal(string key, string val)
        {
            IniFile.WritePrivateProfileString(currentSection, key, val, iniFileName);
        }

        public void SetVal(string key, int val)
        {
            // The number is stored as its decimal text, so GetIntVal can read it back.
            IniFile.WritePrivateProfileString(currentSection, key, val.ToString(), iniFileName);
        }
    }
}
