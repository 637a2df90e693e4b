// Stands in for the maker's quarantine helpers (ContentSecurity.ML.Quar.QuarHelp and the store's configuration).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Mono.Unix.Native;

namespace ContentSecurity.ML.Quar
{
    public static class QuarHelp
    {
        /// <summary>
        /// The preview quarantine settings of this process: &lt;name&gt; is the mode (0 off; 1 the listed recipients, 2 all
        /// the others get a preview copy instead), &lt;name&gt;Folder the folder of the copies, &lt;name&gt;Emails the listed addresses.
        /// </summary>
        public static void QuarSave(string name, ref int save, ref string folder, ref Dictionary<string, int> emails)
        {
            save = int.Parse(ConfigurationManager.AppSettings[name] ?? "0");
            folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings[name + "Folder"] ?? name);
            emails = (ConfigurationManager.AppSettings[name + "Emails"] ?? "")
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.Trim().ToLowerInvariant()).Distinct().ToDictionary(e => e, e => 0);
        }

        /// <summary>
        /// Megabytes free for the store on the drive of the path; with the QuarantineStoreSizeMB setting, the store has a
        /// drive of that size to itself.
        /// </summary>
        public static int GetDiskFreeSpace(string path)
        {
            Directory.CreateDirectory(path);
            Statvfs stat;
            if (Syscall.statvfs(path, out stat) != 0)
                throw new IOException("Cannot read the free space of " + path + ": " + Stdlib.GetLastError());
            long free = (long)(stat.f_bavail * stat.f_frsize);
            string size = ConfigurationManager.AppSettings["QuarantineStoreSizeMB"];
            if (size != null)
                free = Math.Min(free, long.Parse(size) * 1048576 - new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length));
            return (int)Math.Max(0, free / 1048576);
        }

        public static void CopyStream(Stream source, Stream destination)
        {
            source.CopyTo(destination);
            destination.Flush();
        }
    }
}

namespace ContentSecurity.ML.QAS
{
    public static class Config
    {
        /// <summary>Where the quarantine databases are: the QuarantineStoreFolder setting.</summary>
        public static string GetDBDrive()
        {
            return ContentSecurity.ML.Quar.StoreFolder.Root;
        }
    }
}
