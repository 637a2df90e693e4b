/*
 * Pairs a server name with a Module so the pair can serve as a dictionary key. Names are
 * lowercased when assigned, and equality and hashing use both parts, so "HostA" with module M and
 * "hosta" with M are the same key.
 */
using System;
using MEC.Configuration.Base;

namespace ZalriNia.CentralizedConfiguration
{
    public class CServerModule : IEquatable<CServerModule>
    {
        private string _serverName;

        /// <summary>
        /// The name goes through the ServerName setter, so it must be non-null and is stored
        /// lowercased.
        /// </summary>
        public CServerModule(string serverName, Module mod)
        {
            ServerName = serverName;
            Module = mod;
        }

        #region IEquatable<CServerModule> Members

        public bool Equals(CServerModule other)
        {
            if (other == null)
                return false;

            // Module is compared by value and the name case-sensitively, which is enough because
            // both names were already lowercased.
            if (Module == other.Module && ServerName.Equals(other.ServerName))
                return true;
            
            return false;
        }

        #endregion
        
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            return (obj is CServerModule) && Equals(obj as CServerModule);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplying the two hashes gives equal pairs equal hashes; unchecked lets the
                // product wrap instead of throwing.
                if (ServerName != null && Module != null)
                    return ServerName.GetHashCode() * Module.GetHashCode();
                if (ServerName != null)
                    return ServerName.GetHashCode() * 369;
                
                if (Module != null)
                    return Module.GetHashCode() * 258;
            }

            return base.GetHashCode();
        }
        #region Properties

        public Module Module { get; set; }

        public string ServerName
        {
            get { return _serverName; }
            set { _serverName = value.ToLowerInvariant(); }
        }

        #endregion Properties
    }
}
