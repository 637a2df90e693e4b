/*
 * Wraps the Win32 private-profile functions so callers can read and write keys of one INI file.
 * Every call uses the file name given to the constructor and the section currently held in
 * Section. Set Section before reading or writing if "Settings" is not the section wanted.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace MEC.ReportingActivity
{
    class IniFile
    {
        [DllImport("Kernel32.dll")]
        private static extern bool WritePrivateProfileString(string section, string key, string val, string filename);

        [DllImport("Kernel32.dll")]
        private static extern int GetPrivateProfileInt(string section, string key, int dflt, string filename);

        [DllImport( "Kernel32.dll" )]
        private static extern int GetPrivateProfileString( string section, string key, string dflt, StringBuilder buf, int nBufLen, string filename);

        /// <summary>
        /// Default section for every read and write until Section is reassigned.
        /// </summary>
        private string currentSection = "Settings";
        public string Section
        {
            set
            {
                currentSection = value;
            }
            get
            {
                return currentSection;
            }
        }

        private string iniFileName;

        public IniFile( string fn )
        {
            iniFileName = fn;
        }

        public int GetIntVal( string key, int dflt )
        {
            // Returns dflt when the key is absent or not numeric, as the Win32 call does.
            return GetPrivateProfileInt(currentSection, key, dflt, iniFileName);
        }

        public string GetStrVal( string key, string dflt )
        {
            // Values longer than the 256-character buffer come back truncated.
            StringBuilder sb = new StringBuilder( 256 );
            // When the key is missing, the buffer receives dflt, so the method never returns null.
            GetPrivateProfileString(currentSection, key, dflt, sb, sb.Capacity, iniFileName);
            return sb.ToString();
        }
        
        public void SetVal( string key, string val )
        {
            WritePrivateProfileString( currentSection, key, val, iniFileName);
        }

        public void SetVal( string key, int val )
        {
            // Integers are stored as their decimal text.
            WritePrivateProfileString( currentSection, key, val.ToString(), iniFileName);
        }

    }
}
