/*
 * Checks the GetSId lookups on this machine alone. The built-in Administrators group is resolved
 * from name to SID and back, a SID in binary form is turned into its string, and an account that
 * cannot be found gives null or an empty string depending on the call.
 */
using System.Security.Principal;
using Xunit;

namespace MEC.Sid.Tests
{
    // No Active Directory here: the well-known accounts are looked up on the machine.
    public class GetSIdTests
    {
        private const string Administrators = "S-1-5-32-544";

        [Fact]
        public void WellKnownSid_IsLookedUpWithoutActiveDirectory()
        {
            Assert.Equal(Administrators, GetSId.GetSID(@"BUILTIN\Administrators"));
            Assert.Equal("BUILTIN", GetSId.GetDomain(Administrators));
            Assert.Equal(@"BUILTIN\Administrators", GetSId.GetDomainAndUserNameFromSid(Administrators));
            Assert.Equal(@"BUILTIN\Administrators", GetSId.GetNameFromSid(Administrators, true));
            Assert.Equal(new[] { Administrators }, GetSId.GetGroupSidWithoutActiveDirectory(@"BUILTIN\Administrators"));
        }

        [Fact]
        public void SidBytes_AreWrittenAsTheSidString()
        {
            // The SID is turned into bytes with the framework's own encoder, so the expected
            // string is whatever the framework reads back from it.
            var sid = new SecurityIdentifier("S-1-5-21-1004336348-1177238915-682003330-512");
            var bytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(bytes, 0);

            Assert.Equal(sid.Value, GetSId.GetStringSID(bytes));
        }

        [Fact]
        public void UnknownAccount_HasNoSidAndNoName()
        {
            // A miss looks different per call: the name lookup gives null, while the e-mail and
            // domain lookups give an empty string.
            Assert.Null(GetSId.GetSID(@"NOWHERE\nobody"));
            Assert.Equal("", GetSId.GetSIDFromEmail("nobody@example.com"));
            Assert.Equal("", GetSId.GetDomain("S-1-5-21-1-2-3-1001"));
        }
    }
}
