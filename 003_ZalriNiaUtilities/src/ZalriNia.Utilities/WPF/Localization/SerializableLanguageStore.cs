using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;

namespace ZalriNia.Utilities.WPF.Localization
{
    /// <summary>
    /// The translations of one language as (de)serialized by <see cref="XmlSerializer"/>:
    /// <c>&lt;Language Direction="LeftToRight"&gt;&lt;Element Path="…"&gt;&lt;Property Name="…"&gt;text&lt;/Property&gt;…</c>
    /// </summary>
    [XmlRoot("Language")]
    public class SerializableLanguageStore
    {
        public SerializableLanguageStore()
        {
            Elements = new List<SerializableLanguageElement>();
        }

        [XmlAttribute]
        public FlowDirection Direction { get; set; }

        [XmlElement("Element")]
        public List<SerializableLanguageElement> Elements { get; set; }

        /// <summary>
        /// The element stored under the path; throws <see cref="KeyNotFoundException"/> if there is none.
        /// </summary>
        public SerializableLanguageElement this[string path]
        {
            get
            {
                var element = Elements.FirstOrDefault(e => e.Path == path);
                if (element == null)
                {
                    throw new KeyNotFoundException(path);
                }
                return element;
            }
        }
    }

    public class SerializableLanguageElement
    {
        public SerializableLanguageElement()
        {
            Properties = new List<SerializableLanguageProperty>();
        }

        [XmlAttribute]
        public string Path { get; set; }

        [XmlElement("Property")]
        public List<SerializableLanguageProperty> Properties { get; set; }

        /// <summary>
        /// The translated value of the property; throws <see cref="KeyNotFoundException"/> if there is none.
        /// </summary>
        public string GetValueFor(string property)
        {
            var value = Properties.FirstOrDefault(p => p.Name == property);
            if (value == null)
            {
                throw new KeyNotFoundException(Path + "/" + property);
            }
            return value.Value;
        }
    }

    public class SerializableLanguageProperty
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlText]
        public string Value { get; set; }
    }
}
