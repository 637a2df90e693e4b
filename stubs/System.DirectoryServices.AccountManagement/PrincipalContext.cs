// Stands in for PrincipalContext: a domain cannot be reached from here; the machine's accounts are the well-known ones.
using System;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }

    public enum IdentityType
    {
        SamAccountName = 0,
        Name = 1,
        UserPrincipalName = 2,
        DistinguishedName = 3,
        Sid = 4,
        Guid = 5
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType)
            : this(contextType, null)
        {
        }

        public PrincipalContext(ContextType contextType, string name)
        {
            // Domain and ApplicationDirectory always fail here with PrincipalServerDownException,
            // even where the library would reach a directory.
            if (contextType != ContextType.Machine)
                throw new PrincipalServerDownException("The server could not be contacted.");
            ContextType = contextType;
            Name = name ?? System.Environment.MachineName;
        }

        public ContextType ContextType { get; private set; }

        public string Name { get; private set; }

        public void Dispose()
        {
        }
    }

    public class PrincipalException : Exception
    {
        public PrincipalException(string message)
            : base(message)
        {
        }
    }

    public class PrincipalServerDownException : PrincipalException
    {
        public PrincipalServerDownException(string message)
            : base(message)
        {
        }
    }
}
