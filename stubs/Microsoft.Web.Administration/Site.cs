// Stands in for IIS's sites, applications, bindings and application pools: the elements of system.applicationHost.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class Site : ConfigurationElement
    {
        internal Site(XElement element)
            : base(element)
        {
        }

        public long Id
        {
            get { return long.Parse((string)Element.Attribute("id")); }
        }

        public string Name
        {
            get { return (string)Element.Attribute("name"); }
        }

        public ApplicationCollection Applications
        {
            get { return new ApplicationCollection(Element); }
        }

        public IEnumerable<Binding> Bindings
        {
            // This is a list made at each read and offers no Add or Remove.
            // Microsoft.Web.Administration's BindingCollection edits the site's bindings in place.
            get { return Element.Elements("bindings").Elements("binding").Select(b => new Binding(b)).ToList(); }
        }
    }

    public class SiteCollection : IEnumerable<Site>
    {
        private readonly XElement _sites;

        internal SiteCollection(XElement sites)
        {
            _sites = sites;
        }

        public IEnumerator<Site> GetEnumerator()
        {
            return _sites.Elements("site").Select(s => new Site(s)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Application : ConfigurationElement
    {
        internal Application(XElement element)
            : base(element)
        {
        }

        public string Path
        {
            get { return (string)Element.Attribute("path"); }
        }

        public string ApplicationPoolName
        {
            get { return (string)Element.Attribute("applicationPool"); }
            set { Element.SetAttributeValue("applicationPool", value); }
        }
    }

    public class ApplicationCollection : IEnumerable<Application>
    {
        private readonly XElement _site;

        internal ApplicationCollection(XElement site)
        {
            _site = site;
        }

        // The application at the path, or null.
        public Application this[string path]
        {
            get { return this.FirstOrDefault(a => string.Equals(a.Path, path, StringComparison.OrdinalIgnoreCase)); }
        }

        public Application Add(string path, string physicalPath)
        {
            var element = new XElement("application", new XAttribute("path", path),
                new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath)));
            _site.Add(element);
            return new Application(element);
        }

        public void Remove(Application application)
        {
            application.Element.Remove();
        }

        public IEnumerator<Application> GetEnumerator()
        {
            return _site.Elements("application").Select(a => new Application(a)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    // bindingInformation is "address:port:host"; the address * is any.
    public class Binding : ConfigurationElement
    {
        internal Binding(XElement element)
            : base(element)
        {
        }

        public string Protocol
        {
            get { return (string)Element.Attribute("protocol"); }
        }

        public string BindingInformation
        {
            get { return (string)Element.Attribute("bindingInformation"); }
        }

        public string Host
        {
            get { return BindingInformation.Substring(BindingInformation.LastIndexOf(':') + 1); }
        }

        // null where the binding is not an IP endpoint (e.g. net.tcp).
        public IPEndPoint EndPoint
        {
            get
            {
                string endPoint = BindingInformation.Substring(0, Math.Max(BindingInformation.LastIndexOf(':'), 0));
                int colon = endPoint.LastIndexOf(':');
                IPAddress address;
                ushort port;
                if (colon < 0 || !ushort.TryParse(endPoint.Substring(colon + 1), out port))
                    return null;
                string host = endPoint.Substring(0, colon).Trim('[', ']');
                if (host == "*" || host.Length == 0)
                    address = IPAddress.Any;
                else if (!IPAddress.TryParse(host, out address))
                    return null;
                return new IPEndPoint(address, port);
            }
        }
    }

    public class ApplicationPool : ConfigurationElement
    {
        internal ApplicationPool(XElement element)
            : base(element)
        {
        }

        public string Name
        {
            get { return (string)Element.Attribute("name"); }
        }
    }

    public class ApplicationPoolCollection : IEnumerable<ApplicationPool>
    {
        private readonly XElement _pools;

        internal ApplicationPoolCollection(XElement pools)
        {
            _pools = pools;
        }

        // The pool of that name, or null.
        public ApplicationPool this[string name]
        {
            get { return this.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public ApplicationPool Add(string name)
        {
            var element = new XElement("add", new XAttribute("name", name));
            _pools.Add(element);
            return new ApplicationPool(element);
        }

        public void Remove(ApplicationPool pool)
        {
            pool.Element.Remove();
        }

        public IEnumerator<ApplicationPool> GetEnumerator()
        {
            return _pools.Elements("add").Select(p => new ApplicationPool(p)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
