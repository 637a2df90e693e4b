// Stands in for the maker's native quarantine databases: one folder per item, holding the mail and its properties.
using System;
using System.Configuration;
using System.IO;
using System.Linq;

namespace ContentSecurity.ML.Quar
{
    /// <summary>A store's folder under the QuarantineStoreFolder setting (relative to the process's base folder).</summary>
    internal static class StoreFolder
    {
        public const string MessageFile = "message.eml";
        public const string PropertiesFile = "properties.xml";

        public static string Root
        {
            get
            {
                string folder = ConfigurationManager.AppSettings["QuarantineStoreFolder"];
                if (string.IsNullOrEmpty(folder))
                    throw new ConfigurationErrorsException("The setting QuarantineStoreFolder is missing");
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
            }
        }

        public static string Of(string store)
        {
            return Path.Combine(Root, store);
        }

        /// <summary>The folders of a store's items, oldest first.</summary>
        public static string[] Items(string store)
        {
            string folder = Of(store);
            return Directory.Exists(folder) ? Directory.GetDirectories(folder).OrderBy(Directory.GetCreationTimeUtc).ToArray() : new string[0];
        }

        public static string Item(string store, string id)
        {
            if (string.IsNullOrEmpty(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id.StartsWith("."))
                throw new ArgumentException("Invalid item id " + id, "id");
            return Path.Combine(Of(store), id);
        }

        /// <summary>Makes the item's folder and copies the mail into it.</summary>
        public static string Create(string store, string id, string rawFile)
        {
            string folder = Item(store, id);
            Directory.CreateDirectory(folder);
            File.Copy(rawFile, Path.Combine(folder, MessageFile), true);
            return folder;
        }
    }
}
