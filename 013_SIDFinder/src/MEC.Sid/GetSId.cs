/*
 * Resolves Windows and Active Directory accounts between names, SIDs and mail addresses, and
 * collects the group SIDs an account belongs to. Most lookups start from GetSID to get a first
 * SID. They then take the domains from GetAllDomains, which lists the current forest's domains
 * plus trusted domains minus excluded ones, and search each domain's global catalog with raw-SID
 * filters built by GetRawSID. Group expansion in GetGroupSid runs in two stages: principal
 * recursion in GetAuthorizationGroups, then a memberOf walk in LoopingUntilParentGroupFound, which
 * shares the static alreadyCheckedSid list and relies on GetGroupSid clearing it at the end. A
 * group count limit and the trust and exclusion settings come from a registry key whose path is
 * read from an ini file beside the assembly. Most methods catch their own failures, write them to
 * Trace under one category and return null, an empty string, "error" or a partial list.
 */
using System;
using System.Security.Principal;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.DirectoryServices.AccountManagement;
using ZalriNia.Utilities.NativeWrappers;

namespace MEC.Sid
{
    /// <summary>
    /// Every member is static, so the only state kept between calls is the alreadyCheckedSid list,
    /// and every caller in the process shares that one list.
    /// </summary>
    public static class GetSId
    {
        /// <summary>
        /// SIDs already walked by LoopingUntilParentGroupFound during one GetGroupSid call. A SID
        /// found here makes that method return an empty string at once, which ends cycles in
        /// memberOf chains. GetGroupSid clears the list before it returns, so its contents mean
        /// nothing between calls.
        /// </summary>
        private static List<string> alreadyCheckedSid = new List<string>();
        #region variables and constants
        /// <summary>
        /// Category passed to every Trace.WriteLine in this class, so all of its messages can be
        /// filtered together.
        /// </summary>
        const string TraceCategory = "SID";
        /// <summary>
        /// Ini file looked up in the assembly's own folder. Its "registrykey"/"suitekey" entry
        /// gives a path under HKLM, read in the 32-bit registry view, to which "\Config" is
        /// appended to reach MaxGroupCount, DisableTrustedDomains and ExcludedDomains.
        /// </summary>
        const string REGKEY_INIFILE = "registrykey.ini";
        #endregion
        #region DLLImport
        /// <summary>
        /// Turns a string SID into a native SID buffer. Callers size the managed copy with
        /// GetLengthSid, copy it with Marshal.Copy and then release the pointer.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool ConvertStringSidToSid(string StringSid, out IntPtr ptrSid);

        /// <summary>
        /// Turns a binary SID into its "S-1-..." text and returns a pointer to that string, which
        /// GetStringSID reads.
        /// </summary>
        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool ConvertSidToStringSid(
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1, SizeParamIndex = 1)]
            byte[] pSID,
            out IntPtr ptrSid);

        /// <summary>
        /// Byte length of the native SID at the pointer, used to size the managed byte array before
        /// copying.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        static extern Int32 GetLengthSid(IntPtr pSID);

        /// <summary>
        /// Maps a binary SID to account and domain names. The two count arguments are buffer sizes
        /// in characters, which the call updates.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool LookupAccountSid(
            string lpSystemName,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1, SizeParamIndex = 3)]
            Byte[] Sid,
            StringBuilder lpName,
            ref uint cchName,
            StringBuilder ReferencedDomainName,
            ref uint cchReferencedDomainName,
            out SID_NAME_USE peUse);

        /// <summary>
        /// Account kind reported by the lookup functions. Numbering starts at 1 and rises by one
        /// per entry, so SidTypeComputer is 9.
        /// </summary>
        private enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        }

        /// <summary>
        /// Writes the domain part of an account SID into resultSid. resultSidLength carries the
        /// buffer size in and the used size out.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "GetWindowsAccountDomainSid", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern Int32 GetWindowsAccountDomainSid([In] byte[] sid, [Out] byte[] resultSid, ref UInt32 resultSidLength);

        /// <summary>
        /// Resolves an account name to its binary SID and domain name. IsUserPartOfLocalDomain
        /// calls it first with a null buffer and zero sizes to learn the required sizes, then calls
        /// it again with real buffers.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool LookupAccountName(
         string lpSystemName,
         string lpAccountName,
         [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1, SizeParamIndex = 3)]
         Byte[] Sid,
         ref UInt32 cbSid,
         StringBuilder ReferencedDomainName,
         ref UInt32 cchReferencedDomainName,
         out SID_NAME_USE peUse);


        #endregion
        #region SID Functions

        /// <summary>
        /// Returns the User SID by account name [Will Only work with Accounts in your domain or computer]
        /// </summary>
        /// <param name="username">Username to get SID from. If it is computer based it would be just a name, and if it is domain based it would be named with domain like DOMAIN\test</param>
        /// <returns>User SID</returns>
        public static string GetSID(string username)
        {
            // Tries name translation first and falls back to a global catalog mail search only
            // when the input contains '@'. Returns the "S-1-..." string on success. Returns null
            // when every path throws, and an empty string when the mail search finds nothing, so
            // callers test the result with IsNullOrEmpty.
            try
            {
                try
                {
                    NTAccount account = new NTAccount(username);
                    // Translate throws when the name cannot be mapped to an account, which sends
                    // control to the inner catch.
                    SecurityIdentifier sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
                    return sid.Value;
                }
                catch (Exception exc)
                {
                    // Get The SID from user mail.
                    if (username.Contains('@'))
                        return GetSIDFromEmail(username);

                    // Names without '@' are rethrown so the outer catch logs them and the method
                    // returns null instead of propagating the exception.
                    throw exc;
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine("Warning: GetSID " + exc, TraceCategory);
            }
            // Reached only after an exception; every successful path returns earlier.
            return null;
        }

        /// <summary>
        /// Gets The SID given the user email.
        /// </summary>
        /// <param name="email">Email of the user</param>
        /// <returns>SID of the user</returns>
        public static string GetSIDFromEmail(string email)
        {
            // Searches each domain's global catalog for a user whose mail equals the address, or
            // any of whose proxyAddresses contains it, and uses only the first hit per domain. An
            // Exchange master account SID is preferred over the object's own SID. Returns an empty
            // string when nothing matches. Any exception ends the whole domain loop, and the value
            // found so far is returned.
            var sid = string.Empty;
            try
            {
                var domains = GetAllDomains();
                // The loop does not stop after a hit. sid keeps its value into later domains,
                // where the master-SID branch can replace it, while the objectSid branch only
                // fills an empty value.
                foreach (var domain in domains)
                {
                    Trace.WriteLine("Selected Domain: " + domain, TraceCategory);

                    using (DirectoryEntry entry = new DirectoryEntry("GC://" + domain))
                    {
                        // The address is escaped in both clauses so characters such as '*' or '('
                        // match literally. The proxyAddresses clause wraps it in '*', so a stored
                        // value "smtp:a@b" matches the input "a@b".
                        using (DirectorySearcher searcher =
                   new DirectorySearcher(entry,
                   "(|(mail=" + EscapeLdapFilterValue(email) + ")(proxyAddresses=*" + EscapeLdapFilterValue(email) + "*))"))
                        {
                            foreach (SearchResult result in searcher.FindAll())
                            {
                                if (result.Properties["msExchMasterAccountSid"] != null)
                                {
                                    // When msExchMasterAccountSid holds a value, its first entry
                                    // becomes the result, and the objectSid step below is then
                                    // skipped because sid is no longer empty.
                                    if (result.Properties["msExchMasterAccountSid"].Count > 0)
                                    {
                                        var sidForUser = new SecurityIdentifier((byte[])result.Properties["msExchMasterAccountSid"][0], 0);
                                        sid = sidForUser.Value;
                                        Trace.WriteLine("Master sid found: " + sid, TraceCategory);
                                    }
                                }

                                if (string.IsNullOrEmpty(sid))
                                {
                                    var objectSid = result.Properties["objectSid"];
                                    // Every result is expected to carry objectSid. An empty
                                    // collection throws here, and the catch returns whatever sid
                                    // held.
                                    var userSid = new SecurityIdentifier((byte[])objectSid[0], 0);
                                    sid = userSid.Value;
                                    Trace.WriteLine("Normal sid found: " + sid, TraceCategory);
                                }

                                Trace.WriteLine("SID found for " + email + ": " + sid, TraceCategory);
                                // Only the first result of each domain's search is used.
                                break;
                            }
                        }
                        
                    }
                       
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Warning: GetSIDFromEmail " + ex, TraceCategory);
            }

            return sid;
        }

        /// <summary>
        /// Escapes the characters that are special inside an LDAP filter value as a backslash plus
        /// two hex digits, so input text cannot change the filter's structure. For example, "a*(b"
        /// becomes "a\2a\28b". Null or empty input is returned unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var sb = new StringBuilder();
            foreach (var c in value)
            {
                switch (c)
                {
                    // The backslash itself is escaped because it introduces every other escape
                    // sequence.
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Gets a List of SIDs which each is member of a spesific group and specific user.
        /// </summary>
        /// <param name="groupList">The list of SIDS of Groups where you wanna check</param>
        /// <param name="username">Username we are going to check</param>
        /// <returns></returns>
        public static List<string> GetListOfMembersInGroups(List<string> groupList, string username)
        {
            // Returns the SIDs from groupList of the groups the user belongs to, directly or
            // through nested groups. They come in groupList order, each at most once. username
            // must be in "DOMAIN\name" form: the name is compared with each member's
            // sAMAccountName, and the domain must appear as "dc=domain" in the member's
            // distinguished name. Any failure logs and returns the SIDs found so far.
            Trace.WriteLine("GetListOfMembersInGroups", TraceCategory);
            // This line runs before the try, so a null groupList throws to the caller.
            Trace.WriteLine("No of Groups: " + groupList.Count, TraceCategory);
            var listMembersGroup = new List<string>();
            try
            {
                Trace.WriteLine("Splitting username: " + username, TraceCategory);
                var usernameSplited = username.Split(new char[] { '\\'});
                if (usernameSplited.Length > 0)
                {
                    Trace.WriteLine("0:" + usernameSplited[0], TraceCategory);
                    Trace.WriteLine("1:" + usernameSplited[1], TraceCategory);
                }
                foreach (var grpSid in groupList)
                {
                    Trace.WriteLine("grpSid: " + grpSid, TraceCategory);
                    var alreadyAddedGroup = false;
                    // A fresh domain context is opened for each group and disposed after the
                    // check. It binds to the current computer's domain, whatever domain username
                    // names.
                    using (var pcGrp = new PrincipalContext(ContextType.Domain))
                    {
                        var grpPrincipal = GroupPrincipal.FindByIdentity(pcGrp, IdentityType.Sid, grpSid);

                        if (grpPrincipal != null)
                        {
                            PrincipalSearchResult<Principal> principalSearchResult = grpPrincipal.GetMembers();
                            foreach (var principal in principalSearchResult)
                            {
                                Trace.WriteLine("principal.SamAccountName: " + principal.SamAccountName, TraceCategory);
                                Trace.WriteLine("principal.DistinguishedName: " + principal.DistinguishedName, TraceCategory);

                                if (principal.SamAccountName.ToLower() ==
                                    usernameSplited[1].ToLower() &&
                                    principal.DistinguishedName.ToLowerInvariant().Contains("dc=" + usernameSplited[0].ToLowerInvariant()))

                                {
                                    Trace.WriteLine("Users is in grpSid: " + grpSid + " " + principal.Name, TraceCategory);
                                    listMembersGroup.Add(grpSid);
                                    alreadyAddedGroup = true;
                                    // After the first direct match the member scan stops, and
                                    // alreadyAddedGroup skips the nested search for this group.
                                    break;
                                }
                            }

                            // Nested groups are checked only when no direct member matched. The
                            // first nested group that leads to the user adds grpSid once and ends
                            // the search for this group.
                            if (!alreadyAddedGroup && grpPrincipal.GetMembers().OfType<GroupPrincipal>().Any())
                            {
                                foreach (var nestedPrincipal in grpPrincipal.GetMembers().OfType<GroupPrincipal>())
                                {
                                    if (GetListOfMembersInSubGroups(nestedPrincipal.Sid.Value, usernameSplited))
                                    {
                                        listMembersGroup.Add(grpSid);
                                        break;
                                    }
                                }

                            }
                        }
                    }
                }
            }

            catch (Exception exc)
            {
                Trace.WriteLine("Warning: GetListOfMembersInGroups " + exc, TraceCategory);
            }
            return listMembersGroup;

        }


        /// <summary>
        /// Depth-first test of whether the user in usernameSplited (domain at index 0, name at
        /// index 1) is a member of the group grpSid, directly or through any group nested below it.
        /// It uses the same match rule as GetListOfMembersInGroups. Returns false when the group is
        /// not found or reading its members throws, so a failing branch counts as no membership and
        /// the caller moves on to its next nested group.
        /// </summary>
        static bool GetListOfMembersInSubGroups(string grpSid, string[] usernameSplited)
        {
            var pcGrp = new PrincipalContext(ContextType.Domain);
            var grpPrincipal = GroupPrincipal.FindByIdentity(pcGrp, IdentityType.Sid, grpSid);
            if (grpPrincipal != null)
            {
                try
                {
                    var principalSearchResult = grpPrincipal.GetMembers();
                    foreach (var principal in principalSearchResult)
                    {
                        Trace.WriteLine("principal.SamAccountName of Sub grps: " + principal.SamAccountName, TraceCategory);
                        Trace.WriteLine("principal.DistinguishedName of Sub grps: " + principal.DistinguishedName, TraceCategory);
                        if (principal.SamAccountName.ToLower() ==
                                    usernameSplited[1].ToLower() &&
                                    principal.DistinguishedName.ToLower().Contains("dc=" + usernameSplited[0].ToLower()))
                        {
                            Trace.WriteLine("Users is in grpSid: " + grpSid + " principal.Name: " + principal.Name, TraceCategory);
                            return true;
                        }
                    }

                    // All direct members are checked before any nested group is opened, so a
                    // shallow match is found before a deeper one.
                    if (grpPrincipal.GetMembers().OfType<GroupPrincipal>().Any())
                    {
                        foreach (var nestedPrincipal in grpPrincipal.GetMembers().OfType<GroupPrincipal>())
                        {
                            // The first nested branch that finds the user ends the recursion at
                            // every level.
                            if (GetListOfMembersInSubGroups(nestedPrincipal.Sid.Value, usernameSplited))
                                return true;
                        }
                    }
                }
                catch (Exception exc)
                {
                    Trace.WriteLine("Error when trying to get SubGroups: " + exc, TraceCategory);
                }
            }
            return false;


        }


        /// <summary>
        /// Gets All Active Directory SID Username Participates recursively
        /// </summary>
        /// <param name="username">Username to get sid From</param>
        /// <param name="groupList">List of Domain Users Groups SIDS</param>
        /// <returns>List of SIDS username is member of</returns>
        public static string[] GetGroupSid(string username, List<string> groupList)
        {
            // Returns the user's own SID first, then group SIDs. These are every authorization
            // group found by principal recursion, plus, when the user's SID is not itself in
            // groupList, the groupList SIDs reached by walking memberOf upward from those groups.
            // Returns null when GetSID finds no SID; otherwise returns a distinct array.
            List<string> sidUsers = new List<string>();
            var containsDomainUser = false;
            var domainFound = string.Empty;
            var user = string.Empty;

            if (username.IndexOf("\\") > 0)
            {
                var userSplitted = username.Split('\\');
                domainFound = userSplitted[0];
                user = userSplitted[1];
            }
            else//user@domain format
            {
                var userSplitted = username.Split('@');
                user = userSplitted[0];

                if(userSplitted.Length > 1)
                    domainFound = userSplitted[1];
            }

            var userSID = GetSID(username);
            if (string.IsNullOrEmpty(userSID))
                return null;

            // Index 0 holds the SID from GetSID. The memberOf walk below starts at index 1 to skip
            // it.
            sidUsers.Add(userSID);
            if (sidUsers.Count > 0)
                Trace.WriteLine("Username: " + username + " Account SID: " + sidUsers[0], TraceCategory);
            else
                Trace.WriteLine("Account SID Not Found: " + username, TraceCategory);
            //Get User Groups
            try
            {
                PrincipalContext pcSid;
                if (string.IsNullOrEmpty(domainFound))
                    pcSid = new PrincipalContext(ContextType.Domain);
                else
                    pcSid = new PrincipalContext(ContextType.Domain, domainFound);

                // The user is looked up again in the chosen domain by that SID. The Contains check
                // keeps the SID from being listed twice when the principal's SID equals the one
                // from GetSID.
                UserPrincipal userP = UserPrincipal.FindByIdentity(pcSid, IdentityType.Sid, sidUsers[0]);
                if (userP != null)
                {
                    
                    Trace.WriteLine("New SID: " + userP.Sid.Value + " Type: " + userP.Name, TraceCategory);
                    if (!sidUsers.Contains(userP.Sid.Value))
                        sidUsers.Add(userP.Sid.Value);

                    // Direct and nested groups, each once, possibly cut short by the MaxGroupCount
                    // registry value read inside GetAuthorizationGroups.
                    var authorizationGroups = GetAuthorizationGroups(userP);

                    foreach ( var authorizationGroup in authorizationGroups)
                    {
                        if(!sidUsers.Contains(authorizationGroup.Sid.Value))
                            sidUsers.Add(authorizationGroup.Sid.Value);
                    }

                    // When the user's own SID is in groupList, the whole memberOf walk below is
                    // skipped.
                    if (groupList.Contains(userP.Sid.Value))
                        containsDomainUser = true;
                }
                else//Do Nothing.
                    Trace.WriteLine("Found No user with sid: " + sidUsers[0], TraceCategory);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: Getting User Groups: " + ex, TraceCategory);
            }
            try
            {

                if(!containsDomainUser)
                {
                    // The walk needs at least one SID beyond the user's own to start from, and a
                    // non-empty groupList to compare parents against.
                    if(sidUsers.Count>1 &&groupList.Count>0)
                    {
                        Trace.WriteLine("Search for Parent Domains", TraceCategory);
                        // This search uses the global catalog of the computer's own domain, not
                        // the domain parsed from username.
                        using (DirectorySearcher gcSearcher = new DirectorySearcher(
                          string.Format("GC://{0}", Domain.GetComputerDomain().Name)))
                        {
                            Trace.WriteLine("Going to loop into user grps", TraceCategory);
                            // u is fixed at the starting count, so SIDs appended inside the loop
                            // are not walked again. For example, with 4 entries indexes 1 to 3 are
                            // searched even if two more are added. Each filter matches objectSid
                            // against the "S-1-..." string.
                            for(int u = sidUsers.Count, i = 1; i < u; i++)
                            {
                                Trace.WriteLine("Getting memberOf Property", TraceCategory);
                                gcSearcher.Filter = string.Format("(&(objectSid={0}))",
                                  sidUsers[i]);
                                SearchResult groupResult = gcSearcher.FindOne();
                                Trace.WriteLine("Getting memberOf Property", TraceCategory);

                                // When FindOne returns null this line throws, and the outer catch
                                // then ends the walk for all remaining SIDs.
                                foreach (var t in groupResult.Properties["memberOf"])
                                {
                                    Trace.WriteLine(string.Format("T Result: {0}", t), TraceCategory);
                                    // Each memberOf value is a distinguished name, bound through
                                    // the global catalog to read that parent group's objectSid.
                                    using (DirectoryEntry ent =
                                      new DirectoryEntry(string.Format("GC://{0}", t)))
                                    {
                                        try
                                        {

                                            // get SID from result and add it to string
                                            PropertyValueCollection sids = (PropertyValueCollection)ent.Properties["objectSid"];
                                            if (sids.Count > 0)
                                            {
                                                // objectSid is single-valued, so Value is the one
                                                // byte array and converts straight to the string
                                                // form.
                                                var newSID = GetStringSID((byte[])sids.Value);

                                                Trace.WriteLine(
                                                  string.Format("New SID: {0}", newSID), TraceCategory);
                                                // A parent group that is in groupList is added
                                                // directly. Otherwise its own parents are searched
                                                // upward, and only the first ancestor found in
                                                // groupList is added.
                                                if (groupList.Contains(newSID))
                                                {
                                                    Trace.WriteLine("Adding SID found in group", TraceCategory);
                                                    sidUsers.Add(newSID);
                                                }
                                                else
                                                {
                                                    Trace.WriteLine("SID NOT in group, Will check for Child groups", TraceCategory);
                                                    var insideNestedGroupFound = LoopingUntilParentGroupFound(newSID, groupList);

                                                    if (!string.IsNullOrEmpty(insideNestedGroupFound))
                                                        sidUsers.Add(insideNestedGroupFound);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failure on one parent group is logged, and the
                                            // next memberOf value is tried.
                                            Trace.WriteLine("Warning: " + ex, TraceCategory);
                                        }
                                    }
                                }
                            }


                        }
                    }

                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine("Getting Groups " + exc, TraceCategory);
            }
            Trace.WriteLine("Final no of sids: " + sidUsers.Count, TraceCategory);
            // Clears the visited list so the next call to LoopingUntilParentGroupFound starts
            // fresh. Distinct then removes repeats the memberOf walk may add beside the
            // authorization groups.
            alreadyCheckedSid.Clear();
            return sidUsers.Distinct().ToArray();
        }

        /// <summary>
        /// Collects the groups of a principal and, recursively, the groups of those groups, each
        /// SID once. Collection stops as soon as foundSIDs reaches maximumCount. foundSIDs is
        /// shared down the recursion, so a group met at any depth is returned only once and cycles
        /// end. The limit is read from the registry only on the top call and is passed to every
        /// recursive call.
        /// </summary>
        private static List<Principal> GetAuthorizationGroups(Principal group, List<string> foundSIDs = null, int? maximumCount = null)
        {
            if (foundSIDs == null)
            {
                foundSIDs = new List<string>();
            }
            if (!maximumCount.HasValue)
            {
                try
                {
                    // A missing ini file, registry key or value leads, through the exception or
                    // the null branch, to int.MaxValue. The limit therefore applies only when
                    // MaxGroupCount is present and numeric.
                    string appLevelKeyPath = System.IO.Path.Combine(AssemblyDirectory(), GetSId.REGKEY_INIFILE);
                    IniFile iniFile = new IniFile(appLevelKeyPath);
                    String suitekey = iniFile.Read("registrykey", "suitekey");

                    // A suitekey of "Software\X" gives the path "Software\X\Config". When the key
                    // does not exist readKey is null, GetValue throws, and the catch sets the
                    // unlimited default.
                    string GroupCountRegKey = string.Format(@"{0}\{1}", suitekey, "Config");
                    using (Microsoft.Win32.RegistryKey localKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                    using (var readKey = localKey.OpenSubKey(GroupCountRegKey))
                    {
                        var maxCount = readKey.GetValue("MaxGroupCount");
                        maximumCount = int.MaxValue;

                        if (maxCount != null)
                        {
                            // For example, MaxGroupCount 50 stops collection once foundSIDs holds
                            // 50 SIDs, counting those added at any depth.
                            maximumCount = Convert.ToInt32(maxCount);
                        }
                        else
                        {
                            maximumCount = int.MaxValue;
                        }
                    }
                }
                catch (Exception exc)
                {
                    Trace.WriteLine("Error: Reading MaxGroupCount registry from registry.ini failed - " + exc, TraceCategory);
                    maximumCount = int.MaxValue;
                }
            }

           

            List<Principal> result = new List<Principal>();
            // The first pass takes the direct groups. The same result is enumerated a second time
            // below to go one level deeper.
            var pagedResult = group.GetGroups();
            foreach (var entry in pagedResult)
            {
                if (!foundSIDs.Contains(entry.Sid.Value))
                {
                    foundSIDs.Add(entry.Sid.Value);
                    result.Add(entry);
                    if (maximumCount.HasValue && foundSIDs.Count >= maximumCount)
                    {
                        return result;
                    }
                }                    
            }

            foreach (var entry in pagedResult)
            {
                // A direct group is recursed into only when at least one of its own groups is not
                // yet in foundSIDs. This stops the recursion on cycles and on branches already
                // covered.
                if (entry.GetGroups().Count() > 0)
                {
                    var entryGroupItems = entry.GetGroups();
                    var newGroup = false;
                    foreach(var entryGroup in entryGroupItems)
                    {
                        if (!foundSIDs.Contains(entryGroup.Sid.Value))
                        {
                            newGroup = true;
                        }
                    }

                    if (newGroup)
                    {
                        // The child call adds its SIDs to the same foundSIDs and may hit the limit
                        // inside. The check against result below still filters any principal
                        // already listed here.
                        var childGroupPrincipals = GetAuthorizationGroups(entry, foundSIDs, maximumCount);

                        foreach (var childPrincipal in childGroupPrincipals)
                        {
                            if (!result.Any(p => p.Sid.Value == childPrincipal.Sid.Value))
                            {
                                if (!foundSIDs.Contains(childPrincipal.Sid.Value))
                                    foundSIDs.Add(childPrincipal.Sid.Value);
                                result.Add(childPrincipal);
                                if (maximumCount.HasValue && foundSIDs.Count >= maximumCount)
                                {
                                    return result;
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Walks memberOf upward from sidToCheck through the global catalog of the computer's
        /// domain and returns the first ancestor SID found in groupList, or an empty string. The
        /// search is depth-first in memberOf order. Each SID is visited at most once per
        /// GetGroupSid call because of alreadyCheckedSid, which also stops a cycle such as A in B
        /// in A.
        /// </summary>
        private static string LoopingUntilParentGroupFound(string sidToCheck, List<string> groupList)
        {
            if (alreadyCheckedSid.Contains(sidToCheck))
                return string.Empty;

            // The SID is marked before searching, so a failed search is not retried during the
            // same GetGroupSid call.
            alreadyCheckedSid.Add(sidToCheck);
            try
            {
                Trace.WriteLine("LoopingUntilParentGroupFound", TraceCategory);
                using (DirectorySearcher gcSearcher = new DirectorySearcher(
                  string.Format("GC://{0}", Domain.GetComputerDomain().Name)))
                {
                    Trace.WriteLine("Getting memberOf Property", TraceCategory);
                    gcSearcher.Filter = string.Format("(&(objectSid={0}))",
                      sidToCheck);
                    // A SID with no match makes FindOne return null and the next access throw. The
                    // catch logs it and the method returns an empty string.
                    SearchResult groupResult = gcSearcher.FindOne();
                    Trace.WriteLine("Getting memberOf Property", TraceCategory);

                    foreach (var t in groupResult.Properties["memberOf"])
                    {
                        Trace.WriteLine(string.Format("T Result: {0}", t), TraceCategory);
                        using (DirectoryEntry childEntry =
                          new DirectoryEntry(string.Format("GC://{0}", t)))
                        {
                            // get SID from result and add it to string
                            PropertyValueCollection sids = (PropertyValueCollection)childEntry.Properties["objectSid"];
                            if (sids.Count > 0)
                            {
                                var newSID = GetStringSID((byte[])sids.Value);
                                
                                Trace.WriteLine(
                                  string.Format("New SID: {0}", newSID), TraceCategory);

                                if (groupList.Contains(newSID))
                                {
                                    Trace.WriteLine("Adding SID found in group", TraceCategory);
                                    // The first hit ends the recursion at every level, and the
                                    // remaining memberOf values are skipped.
                                    return newSID;
                                }
                                else
                                {
                                    Trace.WriteLine("SID NOT in group, Will check for sub groups", TraceCategory);
                                    var insideNestedGroupFound = LoopingUntilParentGroupFound(newSID, groupList);
                                    if (!string.IsNullOrEmpty(insideNestedGroupFound))
                                        return insideNestedGroupFound;
                                }
                            }
                        }
                    }
                }

            }

            catch (Exception exc)
            {
                Trace.WriteLine("Error: during looping in getting sub groups" + exc, TraceCategory);
            }

            return string.Empty;
        }

        /// <summary>
        /// Get SIDS of Local Account (split by '\') or any work group
        /// </summary>
        /// <param name="username">Username To Get Sids</param>
        /// <returns>List SIDS</returns>
        public static string[] GetGroupSidWithoutActiveDirectory(string username)
        {
            // For a machine account, looks up the name in the local account store, dropping any
            // "DOMAIN\" prefix, and returns its SID followed by its group SIDs without repeats.
            // When the user is not found or the lookup throws, it falls back to GetSID and returns
            // a one-element array. That element is null when GetSID fails, because GetSID catches
            // its own errors.
            try
            {
                Trace.WriteLine("Getting SID new Ways for: " + username, TraceCategory);
                Trace.WriteLine("Getting User Principal", TraceCategory);

                PrincipalContext pcSid = new PrincipalContext(ContextType.Machine);
                UserPrincipal userP = UserPrincipal.FindByIdentity(pcSid, username.Contains("\\") ? username.Split('\\')[1] : username);
                var users = new List<string>();
                if (userP != null)
                {
                    Trace.WriteLine("User SID: " + userP.Sid, TraceCategory);
                    users.Add(userP.Sid.Value);
                    var groups = userP.GetGroups();
                    // The user's own SID stays first. Distinct removes a group SID that repeats.
                    users.AddRange(groups.Select(principal => principal.Sid.Value));
                    return users.Distinct().ToArray();
                }

            }
            catch (Exception exc)
            {
                Trace.WriteLine("Getting SID new Ways failed:" + exc, TraceCategory);
            }
            try
            {
                Trace.WriteLine("Trying to Get At least his SID Only. Probably it is a domain login.", TraceCategory);
                var sid = GetSID(username);

                Trace.WriteLine("User SID: " + sid, TraceCategory);
                return new string[] { sid };
            }
            catch (Exception exc)
            {
                Trace.WriteLine("Getting SID Still Failed: " + exc, TraceCategory);
            }
            return null;
        }

        /// <summary>
        /// Gets the SID From Username (Full name Format, example: DOMAIN\Administrator) and returns the Email (if found)
        /// </summary>
        /// <param name="username">Username To Get Mail from</param>
        /// <param name="email">EMail address found</param>
        /// <returns>User SID</returns>
        public static string GetSID(string username, out string email)
        {
            // Resolves the SID as GetSID does. If that fails, it tries each address from
            // GetUserEmails in turn until one resolves. It then searches the default naming
            // context for a user with that SID and returns the first mail value through email,
            // which stays empty when nothing is found. The search and GetRawSID run outside any
            // try, so their exceptions reach the caller.
            string sid = GetSID(username);
            if (string.IsNullOrEmpty(sid))
            {
                var mailList = GetUserEmails(username);

                if (mailList != null)
                {
                    foreach (var mail in mailList)
                    {
                        sid = GetSID(mail);
                        if (!string.IsNullOrEmpty(sid))
                            break;
                    }
                }
            }

            // email is set before the search so the out parameter holds a value on every normal
            // return.
            email = string.Empty;
            // A DirectoryEntry with no path binds to the default domain of the current security
            // context.
            using (DirectoryEntry root = new DirectoryEntry())
            {
                using (DirectorySearcher searcher = new DirectorySearcher(root,
                  "(&(objectclass=User)(objectSid=" + GetRawSID(sid) + "))", new[] { "mail" }))
                {
                    var result = searcher.FindOne();
                    if (result == null)
                        Trace.WriteLine("Found Nothing", TraceCategory);
                    else
                    {
                        if (result.Properties["mail"].Count > 0)
                            email = result.Properties["mail"][0].ToString();
                    }
                }
            }
            return sid;
        }

        /// <summary>
        /// Converts an "S-1-..." string into the escaped byte form LDAP filters need for binary
        /// attributes. Each byte becomes a backslash and two uppercase hex digits, so bytes 0x01
        /// and 0x05 give "\01\05". Throws ArgumentException when the string cannot be converted.
        /// The native buffer is copied and released before the string is built.
        /// </summary>
        private static string GetRawSID(string sid)
        {
            IntPtr ptrsid;
            if (!ConvertStringSidToSid(sid, out ptrsid) || ptrsid == IntPtr.Zero)
                throw new ArgumentException("Invalid SID string.", "sid");
            var length = GetLengthSid(ptrsid);
            byte[] rawSid = new byte[length];
            Marshal.Copy(ptrsid, rawSid, 0, length);
            Marshal.FreeHGlobal(ptrsid);

            var sb = new StringBuilder();
            foreach (var rs in rawSid)
            {
                sb.Append("\\");
                sb.Append(rs.ToString("X2"));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Gets displayble String of SID bytes
        /// </summary>
        /// <param name="sid">SID as byte array</param>
        /// <returns>SID as string</returns>
        public static string GetStringSID(byte[] sid)
        {
            // Converts a binary SID, which must be a complete SID, back to its "S-1-..." text
            // through the native call and reads the returned pointer as a string.
            IntPtr ptrSid;
            ConvertSidToStringSid(sid, out ptrSid);
            return Marshal.PtrToStringAuto(ptrSid);
        }
        #endregion

        #region Email Functions

        /// <summary>
        /// Returns a list of emails from AD and GC
        /// </summary>
        /// <param name="name">User login (FullName format)</param>
        /// <returns>List of Mails</returns>
        public static List<string> GetUserEmails(string name)
        {
            // Resolves the login name with GetSID, then takes, per domain, the first global
            // catalog user whose objectSid or msExchMasterAccountSid equals that SID. From that
            // user it gathers every mail value and every proxyAddresses value with a leading
            // "smtp:" removed. The list is returned empty when nothing matches.
            List<string> mailList = new List<string>();
            Trace.WriteLine("GetUserEmails for: " + name, TraceCategory);

            var sid = GetSID(name);

            try
            {
                var domains = GetAllDomains();
                foreach (var domain in domains)
                {
                    Trace.WriteLine("Selected Domain: " + domain, TraceCategory);

                    using (DirectoryEntry entry = new DirectoryEntry("GC://" + domain))
                    {
                        using (DirectorySearcher searcher =
                   new DirectorySearcher(entry,
                   "(&(objectClass=user)(|(objectSid=" + GetRawSID(sid) + ")(msExchMasterAccountSid=" + GetRawSID(sid) + ")))"))
                        {
                            try
                            {
                                foreach (SearchResult result in searcher.FindAll())
                                {
                                    // mail values are added as stored, while proxy values are
                                    // lowercased by RemoveSmtp. Because the duplicate check is
                                    // case-sensitive, mail "A@B" and proxy "SMTP:A@B" both end up
                                    // in the list, as "A@B" and "a@b".
                                    if (result.Properties["mail"] != null)
                                    {
                                        if (result.Properties["mail"].Count > 0)
                                        {
                                            var objectSid = result.Properties["mail"];
                                            foreach (var mail in objectSid)
                                            {
                                                if (!mailList.Contains(mail.ToString()))
                                                    mailList.Add(mail.ToString());
                                            }
                                        }
                                    }
                                    foreach (var proxyadd in result.Properties["proxyAddresses"])
                                    {
                                        var proxyRemovedSmtp = RemoveSmtp(proxyadd.ToString());

                                        if (!mailList.Contains(proxyRemovedSmtp))
                                            mailList.Add(proxyRemovedSmtp);
                                    }
                                    // Only the first matching user of each domain contributes
                                    // addresses.
                                    break;
                                }
                            }
                            catch (Exception exc)
                            {
                                Trace.WriteLine("error: GetUserEmails(string name) normal domain" + exc, TraceCategory);
                            }

                        }
                       
                    }
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine("error: GetUserEmails :" + exc, TraceCategory);
            }

            Trace.WriteLine("[F]GetUserEmails Emails to Return:" + mailList.Count, TraceCategory);
            return mailList;
        }

        /// <summary>
        /// Get The Mails of user from SID AD or GC Search
        /// </summary>
        /// <param name="sid">SID of User</param>
        /// <returns>List of Emails from SID</returns>
        public static List<string> GetUserEmailsBySid(string sid)
        {
            // Runs the same per-domain global catalog search and address collection as
            // GetUserEmails, but starts from a given SID instead of a login name.
            List<string> mailList = new List<string>();
            Trace.WriteLine("GetUserEmailsBySid for: " + sid, TraceCategory);
          
            try
            {
                var domains = GetAllDomains();
                foreach (var domain in domains)
                {
                    Trace.WriteLine("Selected Domain: " + domain, TraceCategory);
                    using (DirectoryEntry entry = new DirectoryEntry("GC://" + domain))
                    {
                        using (DirectorySearcher searcher =
                   new DirectorySearcher(entry,
                   "(&(objectClass=user)(|(objectSid=" + GetRawSID(sid) + ")(msExchMasterAccountSid=" + GetRawSID(sid) + ")))"))
                        {
                            try
                            {
                                foreach (SearchResult result in searcher.FindAll())
                                {
                                    if (result.Properties["mail"] != null)
                                    {
                                        if (result.Properties["mail"].Count > 0)
                                        {
                                            var objectSid = result.Properties["mail"];
                                            foreach (var mail in objectSid)
                                            {
                                                if (!mailList.Contains(mail.ToString()))
                                                    mailList.Add(mail.ToString());
                                            }
                                        }
                                    }
                                    foreach (var proxyadd in result.Properties["proxyAddresses"])
                                    {
                                        var proxyRemovedSmtp = RemoveSmtp(proxyadd.ToString());

                                        if (!mailList.Contains(proxyRemovedSmtp))
                                            mailList.Add(proxyRemovedSmtp);
                                    }
                                    break;
                                }
                            }
                            catch (Exception exc)
                            {
                                Trace.WriteLine("error: GetUserEmails(string name) normal domain" + exc, TraceCategory);
                            }

                        }
                        
                    }
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine("error: GetUserEmails :" + exc, TraceCategory);
            }

            Trace.WriteLine("[F]GetUserEmails Emails to Return:" + mailList.Count, TraceCategory);
            return mailList;
        }

        /// <summary>
        /// Lowercases the proxy address and, when it starts with "smtp:" in either case, cuts
        /// everything up to the first ':'. For example, "SMTP:A@B" gives "a@b". Values with other
        /// prefixes are returned whole, but lowercased.
        /// </summary>
        private static string RemoveSmtp(string proxyaddress)
        {
            proxyaddress = proxyaddress.ToLower();
            if (proxyaddress.StartsWith("smtp:"))
            {
                return (proxyaddress.Substring(proxyaddress.IndexOf(":") + 1));
            }
            return proxyaddress;

        }
        #endregion

        #region Get Domain From SID
        public static string GetDomain(string SIDString)
        {
            try
            {
                SecurityIdentifier sid = new SecurityIdentifier(SIDString);
                IdentityReference account = sid.Translate(typeof(NTAccount));
                var parts = account.Value.Split('\\');
                return parts[0];
            }
            catch (Exception exc)
            {
                Trace.WriteLine("Error in GetDomain() " + exc, TraceCategory);
            }
            return "";

        }
        #endregion

        #region Get Name from SID

        /// <summary>
        /// Get the Full login name from a SID (for instance: DOMAIN\\User)
        /// </summary>
        /// <param name="sid">SID To Convert as Login</param>
        /// <param name="activeDirectory">Search in Active Directory?</param>
        /// <returns>Login Name</returns>
        public static string GetNameFromSid(string sid, bool activeDirectory)
        {
            // Resolves a SID to a readable name through a chain of lookups. First it tries a user
            // or group in the current domain, then a global catalog search of each domain from
            // GetAllDomains, then the local machine's WinNT children. When activeDirectory is
            // false only the local stage runs. Users come back as "DOMAIN\name", with "(mail)"
            // appended when a mail value exists. Returns an empty string when nothing matches.
            Trace.WriteLine("GetNameFromSid::GetNameFromSid: " + sid, TraceCategory);
            try
            {
                if (activeDirectory)
                {
                    Trace.WriteLine("GetNameFromSid::Active Directory Search", TraceCategory);
                    try
                    {
                        PrincipalContext pcSid = new PrincipalContext(ContextType.Domain);
                        UserPrincipal userP = UserPrincipal.FindByIdentity(pcSid, IdentityType.Sid, sid);
                    
                        if (userP != null)
                        {
                            Trace.WriteLine("GetNameFromSid::User was found by Identity", TraceCategory);
                            // The domain prefix is the first "DC=" component of the distinguished
                            // name, so "CN=User1,OU=Staff,DC=corp,DC=local" gives "corp\". The
                            // test is case-sensitive and needs more than three characters, so a DN
                            // without such a part leaves the prefix empty.
                            var dnParts = userP.DistinguishedName.Split(',');
                            var foundDomainToReturn = string.Empty;
                            foreach (var dnPart in dnParts)
                            {
                                if (dnPart.Length > 3)
                                {
                                    if (dnPart.Substring(0, 3) == "DC=")
                                    {
                                        foundDomainToReturn = dnPart.Replace("DC=", "") + "\\";
                                        break;
                                    }
                                }
                            }

                            if(!string.IsNullOrEmpty(userP.EmailAddress))
                                return foundDomainToReturn + userP.Name +"(" + userP.EmailAddress +  ")" ; 

                            return foundDomainToReturn + userP.Name;
                        }
                        else//Check if group
                        {
                            Trace.WriteLine("GetNameFromSid::User was found by Identity. Trying to search for group", TraceCategory);
                            GroupPrincipal groupP = GroupPrincipal.FindByIdentity(pcSid, IdentityType.Sid, sid);
                            if (groupP != null)
                            {
                                var dnParts = groupP.DistinguishedName.Split(',');
                                var foundDomainToReturn = string.Empty;
                                foreach (var dnPart in dnParts)
                                {
                                    if (dnPart.Length > 3)
                                    {
                                        if (dnPart.Substring(0, 3) == "DC=")
                                        {
                                            foundDomainToReturn = dnPart.Replace("DC=", "") + "\\";
                                            break;
                                        }
                                    }
                                }

                                // Groups in this stage are named by sAMAccountName, while the
                                // global catalog stage below uses the name attribute.
                                return foundDomainToReturn + groupP.SamAccountName;
                              
                            }
                            Trace.WriteLine("warning: GetNameFromSid::The name could not be found by Identity", TraceCategory);
                        }
                    }
                    catch (Exception exc)
                    {
                        // A failure in the first stage is only logged, and the global catalog
                        // search still runs.
                        Trace.WriteLine("warning: GetNameFromSid::Name not resolved by Identity: " + exc, TraceCategory);
                    }
                    //Searching in Domains


                    Trace.WriteLine("GetNameFromSid::Searching in AD domains", TraceCategory);

                    var domains = GetAllDomains();

                    foreach (var domain in domains)
                    {
                        try
                        {
                            using (DirectoryEntry entry = new DirectoryEntry("GC://" + domain))
                            {
                                Trace.WriteLine("GetNameFromSid::DirectoryEntryPath: " + entry.Path, TraceCategory);
                                using (DirectorySearcher searcher =
                           new DirectorySearcher(entry,
                           "(&(objectSid=*" + GetRawSID(sid) + "*))"))
                                {
                                    foreach (SearchResult result in searcher.FindAll())
                                    {
                                        if (result.Properties["objectClass"].Contains("group"))
                                        {
                                            if (result.Properties["name"] != null)
                                            {
                                                if (result.Properties["name"].Count > 0)
                                                {
                                                    return domain + "\\" + result.Properties["name"][0].ToString();
                                                }
                                            }
                                        }
                                        else if (result.Properties["objectClass"].Contains("person"))
                                        {
                                            if (result.Properties["name"] != null)
                                            {
                                                if (result.Properties["name"].Count > 0)
                                                {
                                                    if (result.Properties["mail"] != null)
                                                    {
                                                        if (result.Properties["mail"].Count > 0)
                                                        {
                                                            return domain + "\\" + result.Properties["name"][0] + "(" + result.Properties["mail"][0] + ")";
                                                        }
                                                    }

                                                    return domain + "\\" + result.Properties["name"][0].ToString();
                                                }
                                            }

                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            // A failing domain is logged and the next domain is searched.
                            Trace.WriteLine("error: GetNameFromSid::Other Domains " + exc, TraceCategory);
                        }
                    }
                }

                //Searching in Local Computer (WinNT)
                Trace.WriteLine("warning: GetNameFromSid::Searching Local", TraceCategory);
                // The local stage enumerates every child of the machine's WinNT provider and
                // compares each objectSid with sid as text. A child whose objectSid cannot be read
                // as a SID throws and sends control to the catch below.
                var machineName = string.Format("WinNT://{0}", Environment.MachineName);
                DirectoryEntry machine = new DirectoryEntry(machineName);
                foreach (DirectoryEntry obj in machine.Children)
                {
                    PropertyValueCollection sids = obj.Properties["objectSid"];
                    var userSid = new SecurityIdentifier((byte[])sids.Value, 0);
                    if (userSid.Value == sid)
                        return obj.Name;
                }

                return string.Empty;
            }
            catch (Exception exc)
            {

                Trace.WriteLine("GetNameFromSid::Getting Name for " + sid + " Error: " + exc, TraceCategory);
                // In Active Directory mode, a last Translate is tried. If that also fails the
                // method returns the literal "error", while local mode returns an empty string.
                if (activeDirectory)
                {
                    try
                    {
                        var sidConverter = new SecurityIdentifier(sid);
                        return sidConverter.Translate(typeof(System.Security.Principal.NTAccount)).ToString();
                    }
                    catch (Exception)
                    {
                        Trace.WriteLine("GetNameFromSid::Getting Name for " + sid + " Error: " + exc, TraceCategory);
                        return "error";
                    }
                }

                Trace.WriteLine("GetNameFromSid::Getting Name for " + sid + " Error: " + exc, TraceCategory);
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the name displayed in active directory, not @domain.
        /// </summary>
        /// <param name="sid">User SID</param>
        /// <returns>Display Name from active directory or from local user</returns>
        public static string GetDisplayNameFromSid(string sid)
        {
            // Returns the directory display name of a user, or of a group when no user has the
            // SID, from the current domain, and an empty string when neither exists. Nothing is
            // caught here, so context or lookup failures reach the caller.
            PrincipalContext pcSid = new PrincipalContext(ContextType.Domain);
            UserPrincipal userP = UserPrincipal.FindByIdentity(pcSid, IdentityType.Sid, sid);
            if (userP == null)
            {
                GroupPrincipal groupP = GroupPrincipal.FindByIdentity(pcSid, IdentityType.Sid, sid);
                if (groupP != null)
                    return groupP.DisplayName;
                return string.Empty;
            }

            return userP.DisplayName;
        }

        /// <summary>
        /// Gets the Domain and UserName (example: DOMAIN\Administrator) from a SID
        /// </summary>
        /// <param name="sid">User SID</param>
        /// <returns>User Domain and UserName</returns>
        public static string GetDomainAndUserNameFromSid(string sid)
        {
            // Translates the SID to "DOMAIN\name". An empty translation is turned into an
            // exception so that, like any other failure, it is logged and yields "".
            try
            {
                SecurityIdentifier securityIdentifier = new SecurityIdentifier(sid);
                IdentityReference account = securityIdentifier.Translate(typeof(NTAccount));

                if (string.IsNullOrEmpty(account.Value))
                    throw new Exception("Translate Failed. Account value is null!");

                return account.Value;
            }
            catch (Exception exc)
            {
                Trace.WriteLine("Error in GetDomain() " + exc, TraceCategory);
            }
            return "";
        }


        
        /// <summary>
        /// Gets a list of all domains that use current server for auth
        /// </summary>
        /// <returns>A list of all domains that use current server for auth</returns>
        public static List<string> GetAllDomains()
        {
            // Builds the domain list used by every global catalog search in this class. It starts
            // with all domains of the current forest, lowercased, adds the target of every forest
            // trust unless trusts are disabled, and then removes the excluded names. A missing ini
            // file, key or value only logs and keeps the defaults: trusts included and nothing
            // excluded. Forest and trust discovery run outside the try, so their failures reach
            // the caller.
            bool includeTrustedDomains = true;
            List<string> excludedDomains = new List<string>();
            List<string> domains = new List<string>();
            domains.AddRange(Forest.GetCurrentForest().Domains.Cast<Domain>().Select(d => d.Name.ToLowerInvariant()));

            try
            {
                string appLevelKeyPath = System.IO.Path.Combine(AssemblyDirectory(), REGKEY_INIFILE);
                var iniFile = new IniFile(appLevelKeyPath);
                Trace.WriteLine(String.Format("Registry.ini path at {0}", appLevelKeyPath), TraceCategory);

                String suitekey = iniFile.Read("registrykey", "suitekey");
                string GroupCountRegKey = string.Format(@"{0}\{1}", suitekey, "Config");

                Trace.WriteLine(String.Format("Registry.ini path at {0}", GroupCountRegKey), TraceCategory);


                // Without a suite key there is no registry path to read, so the defaults stay in
                // force.
                if (String.IsNullOrEmpty(suitekey))
                {
                    Trace.WriteLine("Error: Reading suitekey registry from registry.ini failed", TraceCategory);
                }
                else
                {
                    using (Microsoft.Win32.RegistryKey localKey =
                            Microsoft.Win32.RegistryKey.OpenBaseKey(
                                    Microsoft.Win32.RegistryHive.LocalMachine,
                                    Microsoft.Win32.RegistryView.Registry32))
                    using (var readKey = localKey.OpenSubKey(GroupCountRegKey))
                    {
                        if (readKey == null)
                        {
                            Trace.WriteLine(String.Format("Error: Registry key NOT found: {0}", GroupCountRegKey), TraceCategory);
                        }
                        else
                        {
                            // Convert.ToInt32 turns a missing value into 0, so trusts stay
                            // included. Only the exact value 1 disables them.
                            int disableTrustRelationships = Convert.ToInt32(readKey.GetValue("DisableTrustedDomains"));
                            if (disableTrustRelationships == 1)
                            {
                                includeTrustedDomains = false;
                                Trace.WriteLine("Warning: Registry key includeTrustedDomains is False. Trusted Domains Lookup will be disabled", TraceCategory);
                            }


                            // A comma list such as " A.com, ,b.COM" yields "a.com" and "b.com".
                            // Blank entries are ignored, and names are trimmed and lowercased to
                            // match the lowercased domain list.
                            String excludedDomainString = Convert.ToString(readKey.GetValue("ExcludedDomains"));
                            if (!String.IsNullOrWhiteSpace(excludedDomainString))
                            {
                                var domainStrings = excludedDomainString.Split(',');
                                foreach (var domain in domainStrings)
                                {
                                    if (!String.IsNullOrWhiteSpace(domain))
                                    {
                                        excludedDomains.Add(domain.Trim().ToLowerInvariant());
                                    }
                                }
                            }
                        }

                    }
                }


            }
            catch (Exception exc)
            {
                Trace.WriteLine(String.Format("ERROR: Failure whilst retrieving registry keys: {0}", exc), TraceCategory);
            }

            if (includeTrustedDomains)
            {
                // Trust targets are added as lowercased names, even when the same name is already
                // in the list.
                foreach (TrustRelationshipInformation trust in Forest.GetCurrentForest().GetAllTrustRelationships())
                {
                    domains.Add(trust.TargetName.ToLowerInvariant());
                }
            }

            foreach (var excludedDomain in excludedDomains)
            {
                // List.Remove drops only the first matching entry, so a name listed both as a
                // forest domain and as a trust target remains once.
                domains.Remove(excludedDomain);
            }
            return domains;
        }

        /// <summary>
        /// Returns the folder of the executing assembly from its CodeBase URI. UnescapeDataString
        /// turns escapes such as "%20" back into characters so the path works on disk.
        /// </summary>
        private static string AssemblyDirectory()
        {

            string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
            UriBuilder uri = new UriBuilder(codeBase);
            string path = Uri.UnescapeDataString(uri.Path);
            return System.IO.Path.GetDirectoryName(path);

        }

      
        /// <summary>
        /// Checks if the current account is linked with another account that uses Mailbox mergin
        /// </summary>
        /// <param name="currentAccount">The current user that has logged in</param>
        /// <param name="parentAccount">The found parent account name (Username@Domain)</param>
        /// <returns>Boolean value indicating merge mailbox account</returns>
        public static bool IsLinkedChildAccount(string currentAccount, out string parentAccount)
        {
            // Decides whether currentAccount is a mailbox user linked to a master account. First
            // it reads msExchMasterAccountSid of the user whose objectSid matches currentAccount's
            // SID in any domain. Then it finds the user owning that master SID and returns true
            // with parentAccount set to "sAMAccountName@domain". parentAccount stays
            // currentAccount whenever the method returns false.
            parentAccount = currentAccount;
            Trace.WriteLine("IsLinkedChildAccount for: " + currentAccount, TraceCategory);

            var sid = GetSID(currentAccount);
            if (string.IsNullOrEmpty(sid))
                return false;

            var domains = GetAllDomains();
            string userMasterSid = string.Empty;

            foreach (var domain in domains)
            {
                Trace.WriteLine("Searching Domain for users with the current users sid: " + domain, TraceCategory);
                try
                {
                    using (DirectoryEntry entry = new DirectoryEntry("GC://" + domain))
                    {
                        using (DirectorySearcher searcher =
                   new DirectorySearcher(entry,
                   "(&(objectClass=user)(objectSid=" + GetRawSID(sid) + "))"))
                        {
                            foreach (SearchResult result in searcher.FindAll())
                            {

                                if (result.Properties["msExchMasterAccountSid"] != null)
                                {
                                    if (result.Properties["msExchMasterAccountSid"].Count > 0)
                                    {
                                        byte[] userSID = (byte[])result.Properties["msExchMasterAccountSid"][0];
                                        SecurityIdentifier userSecId = new SecurityIdentifier(userSID, 0);

                                        userMasterSid = userSecId.Value;
                                        // The break ends only this domain's result loop. Later
                                        // domains are still searched, and a later hit replaces
                                        // userMasterSid.
                                        break;
                                    }
                                }
                            }
                        } 
                    }
                }
                catch (Exception exc)
                {
                    Trace.WriteLine("error: IsLinkedChildAccount current domain" + exc, TraceCategory);
                }
            }

            // An account with no master SID in any domain is not linked.
            if (string.IsNullOrEmpty(userMasterSid))
                return false;

            foreach (var domain in domains)
            {
                Trace.WriteLine("Selected Domain: " + domain + " for " + userMasterSid, TraceCategory);

                using (DirectoryEntry entry = new DirectoryEntry("GC://" + domain))
                {
                    using (DirectorySearcher searcher =
               new DirectorySearcher(entry,
               "(&(objectClass=user)(objectSid=" + GetRawSID(userMasterSid) + "))"))
                    {
                        try
                        {
                            foreach (SearchResult result in searcher.FindAll())
                            {

                                if (result.Properties["objectSid"] != null)
                                {
                                    if (!string.IsNullOrEmpty(result.Properties["objectSid"].ToString()))
                                    {
                                        byte[] userSID = (byte[])result.Properties["objectSid"][0];
                                        SecurityIdentifier userSecId = new SecurityIdentifier(userSID, 0);
                                        string SidOfParentAccount = userSecId.Value;

                                        // The parent is resolved again through a context bound to
                                        // the domain of the global catalog hit. If FindByIdentity
                                        // returns null, the next line throws and the catch moves
                                        // on to the next domain.
                                        var pCOtherDomain = new PrincipalContext(ContextType.Domain, domain);
                                        UserPrincipal userP = UserPrincipal.FindByIdentity(pCOtherDomain, IdentityType.Sid, SidOfParentAccount);

                                        parentAccount = userP.SamAccountName + "@" + domain;

                                        Trace.WriteLine(String.Format("Parent found: {0}, with SID: {1} ", parentAccount, SidOfParentAccount), TraceCategory);

                                        return true;
                                    }
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            Trace.WriteLine("error: IsLinkedChildAccount Searching other domains - " + exc, TraceCategory);
                        }
                    }
                }
            }


            return false;
        }


        /// <summary>
        /// Examines if the username is part of the local user namespace
        /// </summary>
        /// <returns>true if the username is is part of the local user namespace, false otherwise.</returns>
        public static bool IsUserPartOfLocalDomain(string sid)
        {
            // Compares the domain part of sid with the SID of the domain hosting a global catalog
            // of the current forest. For example, "S-1-5-21-A-B-C-1104" has the domain part
            // "S-1-5-21-A-B-C". Returns true only on a case-insensitive match; any exception is
            // logged and gives false.
            try
            {
                SecurityIdentifier domainSid;
                byte[] domainSidData = null;
                UInt32 domainSidLen = 0;
                StringBuilder domainNameData = new StringBuilder();
                UInt32 domainNameLen = (UInt32)domainNameData.Capacity;
                SID_NAME_USE snu;

                // The first call passes a null buffer and zero sizes, so it only reports the sizes
                // needed for the second call.
                bool bResult = (LookupAccountName(null, Forest.GetCurrentForest().FindGlobalCatalog().Domain.Name, domainSidData, ref domainSidLen, domainNameData, ref domainNameLen, out snu));
                int lastError;

                if (!bResult)
                {
                    lastError = Marshal.GetLastWin32Error();
                    if (lastError == 122 || lastError == 1004)
                    {
                        //  first call failed with "insufficient buffer." 
                        //  reinitialize structures and try again.
                        domainSidData = new byte[domainSidLen];
                        domainNameData.EnsureCapacity((int)domainNameLen);
                        lastError = 0;
                        if (!LookupAccountName(null, Forest.GetCurrentForest().FindGlobalCatalog().Domain.Name, domainSidData, ref domainSidLen, domainNameData, ref domainNameLen, out snu))
                        {
                            lastError = Marshal.GetLastWin32Error();
                        }
                        // An error other than the two handled codes skips this block and leaves
                        // domainSidData null, so the SecurityIdentifier constructor below throws
                        // and the method returns false.
                        if (lastError != 0)
                        {
                            throw new Exception(String.Format("Error {0} in IsUserPartOfLocalDomain",
                                                              lastError));
                        }
                    }
                }

                domainSid = new SecurityIdentifier(domainSidData, 0);

                // Convert string SID to binary SID
                IntPtr ptrsid;
                ConvertStringSidToSid(sid, out ptrsid);
                var length = GetLengthSid(ptrsid);
                byte[] rawSid = new byte[length];
                Marshal.Copy(ptrsid, rawSid, 0, length);
                Marshal.FreeHGlobal(ptrsid);
                // The buffer is the largest possible SID length, so any domain SID fits.
                uint sizeSid = (uint)SecurityIdentifier.MaxBinaryLength;
                byte[] pSid = new byte[sizeSid];

                GetWindowsAccountDomainSid(rawSid, pSid, ref sizeSid);
                SecurityIdentifier sidDomain = new SecurityIdentifier(pSid, 0);


                string localDomainSid = domainSid.Value;
                string sidDomainValue = sidDomain.Value;

                // Both values are "S-1-..." strings, and lowercasing both makes the comparison
                // case-insensitive.
                if (localDomainSid.ToLower() == sidDomainValue.ToLower())
                    return true;
            }
            catch (Exception exc)
            {
                Trace.WriteLine("Error: IsUserPartOfLocalDomain - " + exc, TraceCategory);
            }
            return false;
        }

        /// <summary>
        /// Gets the local Domain name
        /// </summary>
        /// <returns>The local domain</returns>
        public static string GetLocalDomain()
        {
            // Returns the domain name of a global catalog server found in the current forest.
            // Discovery failures throw to the caller.
            return Forest.GetCurrentForest().FindGlobalCatalog().Domain.Name;
        }


        #endregion

    }
}
