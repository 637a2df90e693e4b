// Shared by the SQL Server Compact and Jet stand-ins: both engines run on Windows, where file names match whatever their
// case and '\' separates folders too; find the SQLite file that stands for the database that way here.
using System;
using System.IO;
using System.Linq;

namespace SqliteFiles
{
    internal static class WindowsPath
    {
        internal static string Find(string path)
        {
            path = path.Replace('\\', Path.DirectorySeparatorChar);
            if (path.Length == 0 || File.Exists(path) || Directory.Exists(path))
                return path;
            string parent = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(parent))
                return path;
            parent = Find(parent);
            string name = Path.GetFileName(path);
            if (Directory.Exists(parent))
            {
                string match = Directory.EnumerateFileSystemEntries(parent)
                    .FirstOrDefault(entry => string.Equals(Path.GetFileName(entry), name, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    return match;
            }
            return Path.Combine(parent, name);
        }
    }
}
