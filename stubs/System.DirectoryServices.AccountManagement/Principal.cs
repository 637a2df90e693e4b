// Stands in for the account principals: the machine's well-known accounts, found through System.Security.Principal.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public abstract class Principal : IDisposable
    {
        public SecurityIdentifier Sid { get; private set; }

        public string Name { get; private set; }

        public string SamAccountName
        {
            get { return Name; }
        }

        public string DisplayName
        {
            get { return Name; }
        }

        // Machine accounts have no directory name.
        public string DistinguishedName
        {
            get { return null; }
        }

        // The well-known accounts are in no group here.
        public PrincipalSearchResult<Principal> GetGroups()
        {
            return new PrincipalSearchResult<Principal>(Enumerable.Empty<Principal>());
        }

        public void Dispose()
        {
        }

        // The account of the identity and its SID, or false if the machine knows no such account.
        internal static bool TryFind(IdentityType identityType, string identityValue, out SecurityIdentifier sid, out string name)
        {
            sid = null;
            name = null;
            try
            {
                if (identityType == IdentityType.Sid)
                {
                    sid = new SecurityIdentifier(identityValue);
                    name = sid.Translate(typeof(NTAccount)).Value;
                }
                else
                {
                    // Every identity type other than Sid, including Guid and DistinguishedName, is
                    // read here as an account name, whereas the library interprets each type in
                    // its own way.
                    name = new NTAccount(identityValue).Value;
                    sid = (SecurityIdentifier)new NTAccount(identityValue).Translate(typeof(SecurityIdentifier));
                }
            }
            catch (Exception)
            {
                return false;
            }

            name = name.Substring(name.LastIndexOf('\\') + 1);
            return true;
        }

        internal T With<T>(SecurityIdentifier sid, string name) where T : Principal
        {
            Sid = sid;
            Name = name;
            return (T)this;
        }
    }

    public class AuthenticablePrincipal : Principal
    {
    }

    public class UserPrincipal : AuthenticablePrincipal
    {
        public string EmailAddress
        {
            get { return null; }
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return FindByIdentity(context, IdentityType.SamAccountName, identityValue);
        }

        // The machine's accounts here are the well-known groups: no user is found.
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return null;
        }
    }

    public class GroupPrincipal : Principal
    {
        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            // The context argument is not read: the lookup goes through Windows account
            // translation whatever store the context names.
            SecurityIdentifier sid;
            string name;
            if (!TryFind(identityType, identityValue, out sid, out name))
                return null;
            return new GroupPrincipal().With<GroupPrincipal>(sid, name);
        }

        // Membership of the well-known groups is not kept here.
        public PrincipalSearchResult<Principal> GetMembers()
        {
            return new PrincipalSearchResult<Principal>(Enumerable.Empty<Principal>());
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> _items;

        internal PrincipalSearchResult(IEnumerable<T> items)
        {
            _items = items.ToList();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
