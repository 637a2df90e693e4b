// Stands in for IIS's configuration API: sections, elements and collections over the applicationHost.config XML.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class Configuration
    {
        private readonly XDocument _document;

        internal Configuration(XDocument document)
        {
            _document = document;
        }

        // The section at the path, under <location path="..."> when a location is given; made if absent.
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            // Any section path is made here, whereas IIS throws for a section that its schema does
            // not declare.
            XElement parent = _document.Root;
            if (!string.IsNullOrEmpty(locationPath))
            {
                parent = Locations(locationPath).FirstOrDefault();
                if (parent == null)
                {
                    parent = new XElement("location", new XAttribute("path", locationPath));
                    _document.Root.Add(parent);
                }
            }

            return new ConfigurationSection(Path(parent, sectionPath));
        }

        public void RemoveLocationPath(string locationPath)
        {
            Locations(locationPath).Remove();
        }

        private IEnumerable<XElement> Locations(string locationPath)
        {
            return _document.Root.Elements("location")
                .Where(l => string.Equals((string)l.Attribute("path"), locationPath, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        internal static XElement Path(XElement parent, string path)
        {
            foreach (string name in path.Split('/'))
            {
                XElement child = parent.Element(name);
                if (child == null)
                {
                    child = new XElement(name);
                    parent.Add(child);
                }
                parent = child;
            }
            return parent;
        }
    }

    public class ConfigurationElement
    {
        internal ConfigurationElement(XElement element)
        {
            Element = element;
        }

        internal XElement Element { get; private set; }

        public object this[string attributeName]
        {
            get { return GetAttributeValue(attributeName); }
            set { SetAttributeValue(attributeName, value); }
        }

        // Values read back as written: true/false as bool, the rest as strings; null if not set.
        public object GetAttributeValue(string attributeName)
        {
            // This stub knows no schema. Microsoft.Web.Administration returns values typed by the
            // schema, such as numbers as numbers, and gives the schema default for an unset
            // attribute.
            XAttribute attribute = Element.Attribute(attributeName);
            if (attribute == null)
                return null;

            bool flag;
            if (bool.TryParse(attribute.Value, out flag))
                return flag;
            return attribute.Value;
        }

        public void SetAttributeValue(string attributeName, object value)
        {
            Element.SetAttributeValue(attributeName,
                value is bool ? ((bool)value ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element)
            : base(element)
        {
        }

        public ConfigurationElementCollection GetCollection()
        {
            return new ConfigurationElementCollection(Element);
        }
    }

    public class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
    {
        internal ConfigurationElementCollection(XElement element)
            : base(element)
        {
        }

        public int Count
        {
            get { return Element.Elements().Count(); }
        }

        public ConfigurationElement this[int index]
        {
            get { return new ConfigurationElement(Element.Elements().ElementAt(index)); }
        }

        public ConfigurationElement CreateElement(string elementTagName)
        {
            return new ConfigurationElement(new XElement(elementTagName));
        }

        public ConfigurationElement Add(ConfigurationElement element)
        {
            Element.Add(element.Element);
            return element;
        }

        public void RemoveAt(int index)
        {
            Element.Elements().ElementAt(index).Remove();
        }

        public IEnumerator<ConfigurationElement> GetEnumerator()
        {
            return Element.Elements().Select(e => new ConfigurationElement(e)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
