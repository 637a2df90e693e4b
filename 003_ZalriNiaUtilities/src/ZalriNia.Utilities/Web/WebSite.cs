/*
 * Models a web server site, its bindings and its virtual directories apart from any particular
 * server. WebSite holds an id, a name and a list of Binding values that code in the assembly fills
 * through AddBinding, and leaves creating, deleting and checking virtual directories to
 * subclasses. Binding turns its protocol, host name or address and port into a Uri.
 * VirtualDirectory ties a name and physical path to its site, with the authentication switches
 * left abstract.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ZalriNia.Logger;

namespace ZalriNia.Utilities.Web
{
    public abstract class WebSite : IEquatable<WebSite>
    {
        protected static readonly ILogger Log = LogManager.GetLogger("ZalriNia.Utilities");

        readonly List<Binding> _bindings;

        public long Id { get; private set; }
        public string Name { get; private set; }

        public IEnumerable<Binding> Bindings
        {
            // Callers get a read-only wrapper, so bindings can only be added through AddBinding.
            get { return _bindings.AsReadOnly(); }
        }

        protected WebSite(long id, string name)
        {
            Name = name;
            Id = id;

            _bindings = new List<Binding>();
        }

        internal void AddBinding(string protocol, string hostname, IPEndPoint endPoint)
        {
            // IPEndPoint ports lie in 0 to 65535, so the cast to ushort keeps the value.
            AddBinding(protocol, hostname, endPoint.Address, (ushort)endPoint.Port);
        }

        internal void AddBinding(string type = "http", string hostname = null, IPAddress address = null, ushort port = 80)
        {
            // A null address becomes IPAddress.Any, which GetUri later maps to 127.0.0.1.
            if (address == null)
                address = IPAddress.Any;

            _bindings.Add(new Binding(type, hostname, port, address));
        }

        public override string ToString()
        {
            return Name;
        }

        public abstract void CreateVirtualDirectory(string name, string physicalPath, string applicationPoolName = null);
        public abstract void DeleteVirtualDirectory(string name);
        public abstract bool HasVirtualDirectory(string name);

        public bool Equals(WebSite other)
        {
            // Both id and name must match; the name comparison is ordinal and case-sensitive.
            return Id.Equals(other.Id) && Name.Equals(other.Name);
        }

        public override int GetHashCode()
        {
            // Only the id feeds the hash, truncated to int, so sites that are equal by Equals get
            // equal hashes.
            return (int)Id;
        }
    }

    public class Binding
    {
        public Binding(string type, string hostname, ushort port, IPAddress address)
        {
            Type = type;
            Address = address;
            Port = port;
            Hostname = hostname;
        }

        public string Type { get; private set; }
        public IPAddress Address { get; private set; }
        public ushort Port { get; private set; }

        public string Hostname { get; private set; }

        public override string ToString()
        {
            return GetUri().ToString();
        }

        private static readonly ILoggerEx Log = LogManager.GetLogger("ZalriNia.Utilities");

        public Uri GetUri()
        {
            string uri;
            if (!string.IsNullOrEmpty(Hostname))
            {
                uri = string.Format("{0}://{1}:{2}/", Type, Hostname, Port);
                Log.Info("Building URI from hostname [{0}]", uri);
                return new Uri(uri);
            }
            if (Address.Equals(IPAddress.Any) || Address.Equals(IPAddress.None))
            {
                uri = string.Format("{0}://127.0.0.1:{1}/", Type, Port);
                Log.Info("Building URI from an ANY entry [{0}]", uri);
                return new Uri(uri);
            }

            uri = string.Format(Address.AddressFamily == AddressFamily.InterNetworkV6 ? "{0}://[{1}]:{2}/" : "{0}://{1}:{2}/", Type, Address, Port);
            Log.Info("Building URI from entry [{0}]", uri);
            return new Uri(uri);
        }
    }

    public abstract class VirtualDirectory
    {
        private static readonly ILogger Log = LogManager.GetLogger("ZalriNia.Utilities");

        public WebSite Website { get; private set; }
        public string Name { get; private set; }
        public string PhysicalPath { get; private set; }

        protected VirtualDirectory(WebSite webSite, string name, string physicalPath)
        {
            // IIS7VirtualDirectory casts this site to IIS7Website, so the concrete site type
            // matters to subclasses.
            Website = webSite;
            Name = name;
            PhysicalPath = physicalPath;
        }

        public abstract void EnableWindowsAuth(bool value);
        public abstract void EnableAnonymousAuth(bool value);
    }
}
