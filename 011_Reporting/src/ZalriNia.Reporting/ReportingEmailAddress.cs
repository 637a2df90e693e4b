/*
 * A value object for a report's email address and its local flag. Two instances are equal only
 * when both the address, compared case-sensitively, and the flag match.
 */
using System;

namespace ZalriNia.Reporting
{
    /// <summary>
    /// An email address of a report entry, and whether it is in a local domain
    /// </summary>
    public class ReportingEmailAddress : IEquatable<ReportingEmailAddress>
    {
        public ReportingEmailAddress(string address, bool isLocal)
        {
            Address = address;
            IsLocal = isLocal;
        }

        public string Address { get; set; }

        public bool IsLocal { get; set; }

        public bool Equals(ReportingEmailAddress other)
        {
            if (ReferenceEquals(null, other)) return false;
            return string.Equals(Address, other.Address) && IsLocal == other.IsLocal;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ReportingEmailAddress);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // The same address as local and as non-local differs here only through the XOR
                // with the flag's hash (1 or 0), and the two compare unequal.
                return ((Address != null ? Address.GetHashCode() : 0)*397) ^ IsLocal.GetHashCode();
            }
        }
    }
}
