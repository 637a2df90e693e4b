using System.Security.Principal;

namespace ZalriNia.Utilities.Identity
{
    /// <summary>
    /// A security identifier (SID) with its account name and binary form.
    /// </summary>
    public class SecurityIdentifier
    {
        private readonly System.Security.Principal.SecurityIdentifier _sid;

        public SecurityIdentifier(System.Security.Principal.SecurityIdentifier sid)
        {
            _sid = sid;
        }

        public static SecurityIdentifier CreateWellKnownSid(WellKnownSidType sidType)
        {
            return new SecurityIdentifier(new System.Security.Principal.SecurityIdentifier(sidType, null));
        }

        /// <summary>
        /// The account name (DOMAIN\name), or the SID string if it maps to no account.
        /// </summary>
        public string Name
        {
            get
            {
                try
                {
                    return _sid.Translate(typeof(NTAccount)).Value;
                }
                catch (IdentityNotMappedException)
                {
                    return _sid.Value;
                }
            }
        }

        /// <summary>
        /// The binary form of the SID.
        /// </summary>
        public byte[] GetSecurityIdentifier()
        {
            var binary = new byte[_sid.BinaryLength];
            _sid.GetBinaryForm(binary, 0);
            return binary;
        }
    }
}
