/*
 * Reads and writes the XML settings file as a ProductSettings object. Load deserializes the whole
 * file, while Save rewrites one named child of the root and keeps the rest. Both run under Sync,
 * so within this process a read never sees a half-written save. Each Load rereads the file, so
 * edits made outside the process show on the next call.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using MEC.ConfigurationServices;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// The product's settings file, which the administrator edits: its path is the ProductSettingsFile setting of the
    /// service host's config (relative to the host's folder); folders in it are relative to the file's own folder.
    /// </summary>
    [XmlRoot("ProductSettings")]
    public class ProductSettings
    {
        internal static readonly object Sync = new object();

        /// <summary>
        /// The XmlSerializer constructor that takes a root attribute is not cached by the framework
        /// and builds a new serialization assembly on each call. One serializer is therefore kept
        /// per type and root name; the dictionary is only used inside Save's lock.
        /// </summary>
        private static readonly Dictionary<Tuple<Type, string>, XmlSerializer> Serializers = new Dictionary<Tuple<Type, string>, XmlSerializer>();

        private static XmlSerializer SerializerFor(Type type, string name)
        {
            var key = Tuple.Create(type, name);
            XmlSerializer serializer;
            if (!Serializers.TryGetValue(key, out serializer))
                Serializers[key] = serializer = new XmlSerializer(type, new XmlRootAttribute(name));
            return serializer;
        }

        public string MEProductFolder { get; set; }
        public string ProductFolder { get; set; }
        public string SuiteFolder { get; set; }
        public string AntispamDataPath { get; set; }
        public string WebAddressPath { get; set; }
        public string InstalledLanguage { get; set; }
        public InstallType InstallType { get; set; }
        public CentralizationObj Centralization { get; set; }
        [XmlArrayItem("Rule")]
        public List<Rule> Rules { get; set; }

        public static string FilePath
        {
            // Path.Combine throws ArgumentNullException when the ProductSettingsFile setting is
            // missing. A rooted setting replaces the base folder.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["ProductSettingsFile"]); }
        }

        public static string FullPath(string folder)
        {
            // Example: with the file at D:\App\conf\settings.xml, "..\Data" becomes D:\App\Data.
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(FilePath), folder));
        }

        public static ProductSettings Load()
        {
            lock (Sync)
            {
                using (XmlReader reader = XmlReader.Create(FilePath))
                    return (ProductSettings)new XmlSerializer(typeof(ProductSettings)).Deserialize(reader);
            }
        }

        /// <summary>Writes one part of the settings (the element of that name under the root), keeping the rest of the file.</summary>
        public static void Save(string name, object value)
        {
            lock (Sync)
            {
                XDocument doc = XDocument.Load(FilePath);
                var part = new XDocument();
                var noNamespaces = new XmlSerializerNamespaces();
                // Mapping an empty prefix to an empty namespace stops the serializer from adding
                // xmlns:xsi and xmlns:xsd to the written element.
                noNamespaces.Add(string.Empty, string.Empty);
                using (XmlWriter writer = part.CreateWriter())
                    SerializerFor(value.GetType(), name).Serialize(writer, value, noNamespaces);

                XElement old = doc.Root.Element(name);
                // An existing element is replaced in place and keeps its position. A new one is
                // appended as the last child of the root.
                if (old != null)
                    old.ReplaceWith(part.Root);
                else
                    doc.Root.Add(part.Root);
                doc.Save(FilePath);
            }
        }
    }
}
