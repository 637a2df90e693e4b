using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalriNia.Utilities.NativeWrappers
{
    /// <summary>
    /// An INI file read through the Win32 profile API: <c>ini[section][key]</c> or <c>Read(section, key)</c>.
    /// </summary>
    public class IniFile
    {
        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileString(string section, string key, string dflt, byte[] buffer, int size, string filename);

        private readonly string _filename;

        public IniFile(string filename)
        {
            _filename = filename;
        }

        /// <summary>
        /// The named section; throws <see cref="ArgumentOutOfRangeException"/> if the file has none of that name.
        /// </summary>
        public IniSection this[string section]
        {
            get
            {
                if (!Names(null).Contains(section, StringComparer.OrdinalIgnoreCase))
                    throw new ArgumentOutOfRangeException("section", section, "Section not found in " + _filename);

                return new IniSection(this, section);
            }
        }

        /// <summary>
        /// The value of the key in the section, or an empty string if there is none.
        /// </summary>
        public string Read(string section, string key)
        {
            var buffer = new byte[4096];
            int length = GetPrivateProfileString(section, key, string.Empty, buffer, buffer.Length, _filename);
            return Encoding.Default.GetString(buffer, 0, length);
        }

        // The names of the sections (section null) or of the keys of a section.
        internal string[] Names(string section)
        {
            var buffer = new byte[32768];
            int length = GetPrivateProfileString(section, null, string.Empty, buffer, buffer.Length, _filename);
            return Encoding.Default.GetString(buffer, 0, length).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    /// <summary>
    /// A section of an <see cref="IniFile"/>.
    /// </summary>
    public class IniSection
    {
        private readonly IniFile _file;

        internal IniSection(IniFile file, string name)
        {
            _file = file;
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// The value of the key; throws <see cref="ArgumentOutOfRangeException"/> if the section has no such key.
        /// </summary>
        public string this[string key]
        {
            get
            {
                if (!_file.Names(Name).Contains(key, StringComparer.OrdinalIgnoreCase))
                    throw new ArgumentOutOfRangeException("key", key, "Key not found in section " + Name);

                return _file.Read(Name, key);
            }
        }
    }
}
