/*
 * A key that identifies a configuration server endpoint together with the client certificate
 * thumbprint used to reach it. Its value equality lets the channel factory cache find existing
 * entries.
 */
using System;

namespace ZalriNia.CentralizedConfiguration
{
    internal class Node : IEquatable<Node>
    {
        public Node()
        {
        }

        public Node(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public Node(string host, int port, string thumbprint)
        {
            Host = host;
            Port = port;
            // A null thumbprint becomes an empty string only in this constructor. The two-argument
            // constructor leaves Thumbprint null, and null and empty do not compare equal.
            Thumbprint = thumbprint ?? string.Empty;
        }

        public string Host { get; private set; }
        public int Port { get; private set; }
        public string Thumbprint { get; }

        public bool Equals(Node other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // The host is compared case-sensitively, the thumbprint case-insensitively.
            return string.Equals(Host, other.Host)
                   && Port == other.Port
                   && string.Equals(Thumbprint, other.Thumbprint, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((Node) obj);
        }

        public override int GetHashCode()
        {
            // The thumbprint is left out, so nodes that differ only in thumbprint case still hash
            // alike, as equality requires. The multiplication wraps on overflow in the default
            // unchecked context.
            return ((Host != null ? Host.GetHashCode() : 0)*397) ^ Port;
        }

        /// <summary>
        /// The static object.Equals handles null on either side before calling the overridden
        /// Equals.
        /// </summary>
        public static bool operator ==(Node left, Node right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Node left, Node right)
        {
            return !Equals(left, right);
        }
    }
}
