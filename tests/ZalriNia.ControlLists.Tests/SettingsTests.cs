/*
 * Exercises the local-node settings handlers over config.mdb, avapicfg.mdb and userlist.mdb, plus
 * the access control handler, all on the shared product fixture. Each handler must get Init with
 * its database's folder before use: ConfigPath for local domains, perimeter servers and antispam,
 * AvapicfgPath for the others. One test reads a table through the fixture's Query to see where a
 * handler wrote. Another seeds rows with Query before using a handler. Tests leave their rows
 * behind, so later checks in the collection see them.
 */
using System.Collections.Generic;
using System.Linq;
using MEC.Configuration.Base;
using MEC.Configuration.Base.AdvancedEmailSecurityRules;
using MEC.Configuration.Base.AntiVirusRules;
using MEC.Configuration.Base.GeneralSettings;
using MEC.Configuration.Base.HtmlSanitizer;
using Xunit;

namespace ZalriNia.ControlLists.Tests
{
    using SmtpUser = MEC.Configuration.Base.SmtpUser;

    // The settings of avapicfg.mdb, config.mdb and userlist.mdb, and the access control users.
    [Collection("Product")]
    public class SettingsTests
    {
        private readonly ProductFixture _product;

        public SettingsTests(ProductFixture product)
        {
            _product = product;
        }

        [Fact]
        public void LocalDomainsGoToBothDatabases()
        {
            using (var db = new CDBFactory(SetupType.LocalNode).GetLocalDomainDB())
            {
                Assert.True(db.Init(_product.ConfigPath));
                Assert.True(db.AddOrUpdate(new List<MELocalDomain> { new MELocalDomain { Entry = "Corp.com", Description = "main" }, new MELocalDomain { Entry = "corp.org" } }));
                // A differently cased entry updates the first one: the total stays 2 and the
                // stored spelling keeps its capital, so matching ignores case but keeps the first
                // spelling.
                Assert.True(db.AddOrUpdate(new MELocalDomain { Entry = "corp.com", Description = "changed" }));
                Assert.Equal(2, db.GetLocalDomainsTotal());
                Assert.Equal("changed", db.GetAllLocalDomains().Single(x => x.Entry == "Corp.com").Description);
                // Arguments 2, 1 are expected to give the second domain alone.
                Assert.Equal(new[] { "corp.org" }, db.GetLocalDomain(2, 1).Select(x => x.Entry));
                // Upper-case delete removes the entry, again ignoring case.
                Assert.True(db.Delete(new MELocalDomain { Entry = "CORP.COM" }));
                Assert.Equal(new[] { "corp.org" }, db.GetAllLocalDomains().Select(x => x.Entry));
            }
            // Read after the handler is disposed; avapicfg's table holds only the remaining
            // domain, so deletes reach this database too.
            Assert.Equal(new[] { "corp.org" }, _product.Query("avapicfg", "SELECT item FROM tb_general_localdomain"));
        }

        [Fact]
        public void PerimeterSmtpServersAndSmtpUsers()
        {
            using (var db = new CDBFactory(SetupType.LocalNode).GetPerimeterSmtpServerDB())
            {
                Assert.True(db.Init(_product.ConfigPath));
                Assert.True(db.AddOrUpdate(new List<PerimeterSmtpServer> { new PerimeterSmtpServer { IP = "10.0.0.1", Description = "relay" }, new PerimeterSmtpServer { IP = "10.0.0.2" } }));
                // Same IP, so the first server's description changes and the total below stays 2.
                Assert.True(db.AddOrUpdate(new PerimeterSmtpServer { IP = "10.0.0.1", Description = "edge" }));
                Assert.Equal(2, db.GetPerimtersTotal());
                Assert.Equal("edge", db.GetAllPerimeterSMTPServer().Single(x => x.IP == "10.0.0.1").Description);
                Assert.True(db.Delete(new PerimeterSmtpServer { IP = "10.0.0.2" }));
                Assert.Equal(new[] { "10.0.0.1" }, db.GetPerimeterSMTPServer(1, 10).Select(x => x.IP));
                // Update(bool) sets the flag GetSpecifiedServer returns; it ends false here.
                Assert.True(db.Update(true));
                Assert.True(db.GetSpecifiedServer());
                Assert.True(db.Update(false));
                Assert.False(db.GetSpecifiedServer());
            }
            using (var db = new CDBFactory(SetupType.LocalNode).GetSmtpUserDB())
            {
                Assert.True(db.Init(_product.AvapicfgPath));
                // The reference is kept because the ID check below expects Add to fill in carl.ID.
                var carl = new SmtpUser { Mail = "carl@corp.com" };
                Assert.True(db.Add(new List<SmtpUser> { carl, new SmtpUser { Mail = "dora@corp.com" } }));
                // Same address in upper case: the total later drops by exactly one and the ID
                // lookup then finds nothing, so this must not add a second row.
                Assert.True(db.Add(new SmtpUser { Mail = "CARL@corp.com" }));
                Assert.Equal(carl.ID, db.GetUserID("Carl@Corp.com"));
                Assert.Equal("carl@corp.com", db.GetUserEmail(carl.ID));
                // Contains rather than equality, because the userlist database may hold other
                // users.
                Assert.Contains("carl@corp.com", db.GetSMTPUser(1, 100).Select(x => x.Mail));
                // Read before deleting so the check does not rely on a fixed number of users.
                int total = db.GetSMTPUserTotal();
                Assert.True(db.Delete(new SmtpUser { Mail = "carl@corp.com" }));
                Assert.Equal(total - 1, db.GetSMTPUserTotal());
                // An unknown address gives an empty string, not null.
                Assert.Equal(string.Empty, db.GetUserID("carl@corp.com"));
            }
        }

        [Fact]
        public void GeneralSettingsAutoupdatePluginGroupsAntispam()
        {
            var factory = new CDBFactory(SetupType.LocalNode);
            using (var db = factory.GetGeneralSettingsDB())
            {
                Assert.True(db.Init(_product.AvapicfgPath));
                Assert.True(db.UpdateRule(new GeneralSettingsSync { ID = "general", AdministratorEmail = "admin@corp.com", Serial = string.Empty }));
                Assert.Equal("admin@corp.com", db.GetGeneralSettingsRule(1, 1).AdministratorEmail);
                // Exactly one general settings rule is expected after the update.
                Assert.Equal(1, db.GetNumberOfGeneralSettingsRules());
            }
            using (var db = factory.GetAutoupdateDB())
            {
                Assert.True(db.Init(_product.AvapicfgPath));
                Assert.True(db.UpdateRule(new Autoupdate { ID = "autoupdate", ProxyServer = "proxy.corp.com", ProxyPort = 3128, IsProxyEnabled = -1 }));
                Autoupdate stored = db.GetAutoupdateRule(1, 1);
                Assert.Equal("proxy.corp.com", stored.ProxyServer);
                Assert.Equal(3128, stored.ProxyPort);
            }
            using (var db = factory.GetPluginGroupDB())
            {
                Assert.True(db.Init(_product.AvapicfgPath));
                Assert.True(db.UpdateRule(new PluginGroup { ID = "antivirus", IsEnabled = 0 }));
                Assert.Equal(0, db.GetPluginGroupRule(1, 1).IsEnabled);
                Assert.True(db.UpdateRule(new PluginGroup { ID = "antivirus", IsEnabled = 1 }));
                // Writing 1 reads back as -1, so a true value is stored as the database's true
                // value, -1, and 0 stays 0.
                Assert.Equal(-1, db.GetPluginGroupRule(1, 1).IsEnabled);
            }
            using (var db = factory.GetAntispamDB())
            {
                // The antispam handler uses config.mdb, so it gets ConfigPath, not AvapicfgPath.
                Assert.True(db.Init(_product.ConfigPath));
                Assert.True(db.UpdateRule(new Antispam { ID = "antispam", IsEnabled = 0 }));
                Assert.Equal(0, db.GetAntispamRule(1, 1).IsEnabled);
            }
        }

        [Fact]
        public void HtmlSanitizer()
        {
            using (var db = new CDBFactory(SetupType.LocalNode).GetHtmlSanitizerDB())
            {
                Assert.True(db.Init(_product.AvapicfgPath));
                var options = new HtmlSanitizerObj { ID = "HtmlSanitizer", IsEnabled = true, ScanOutbound = true };
                options.WhiteList.Add(new HtmlWhiteListEntry { ParentID = "htmlsanitizer", Entry = "news@corp.com" });
                options.Exclusions.Add(new HtmlExclusionEntry { ParentID = "htmlsanitizer", Entry = "dev@corp.com" });
                Assert.True(db.UpdateSanitizerSettings(options));
                options.WhiteList.Clear();
                options.WhiteList.Add(new HtmlWhiteListEntry { ParentID = "htmlsanitizer", Entry = "info@corp.com" });
                // Saved again with a replaced whitelist: the stored whitelist has only the new
                // entry and the exclusion list still has one entry, so each save replaces the
                // lists rather than merging.
                Assert.True(db.UpdateSanitizerSettings(options));
                HtmlSanitizerObj stored = db.GetSanitizerOptions();
                Assert.True(stored.IsEnabled && stored.ScanOutbound);
                Assert.Equal(new[] { "info@corp.com" }, stored.WhiteList.Select(x => x.Entry));
                Assert.Equal(new[] { "dev@corp.com" }, stored.Exclusions.Select(x => x.Entry));
            }
        }

        [Fact]
        public void AccessControlKeepsUsersOfKnownSids()
        {
            // Saved before the access control handler is created.
            CHelper.SaveUserManagementObject(new UserManagement { UsingActiveDirectory = true });
            using (var db = new CDBFactory(SetupType.LocalNode).GetAccessControlDB())
            {
                // RoleName = { "admin" } calls Add on the list the User constructor made, so that
                // list must not be null after construction.
                var admins = new User { Sid = "S-1-5-32-544", Username = "Administrators", IsGroup = true, RoleName = { "admin" } };
                Assert.True(db.AddOrUpdateRule(new List<User> { admins, new User { Sid = "S-1-5-21-9-9-9-9999", Username = "nobody" } }));
                admins.RoleName = new List<string> { "reader" };
                // Saving the same SID again updates its roles rather than adding a user; only one
                // user is stored.
                Assert.True(db.AddOrUpdateRule(new List<User> { admins }));
                // Of the two users added, only the Administrators group entry is expected to be
                // kept.
                User stored = db.GetAccessControlRules().Single();
                Assert.Equal(new[] { "reader" }, stored.RoleName);
                Assert.True(db.DeleteRule(new List<User> { admins }));
                Assert.Empty(db.GetAccessControlRules());
            }
        }

        [Fact]
        public void VirusScanningTrojanAndEmailExploit()
        {
            // Two engines are inserted straight into avapicfg with indexes 1 and 2; Query returns
            // an empty array for these inserts.
            _product.Query("avapicfg", "INSERT INTO tb_vse_plugin (pluginruleid, pluginindex) VALUES ('engine-a', 1)");
            _product.Query("avapicfg", "INSERT INTO tb_vse_plugin (pluginruleid, pluginindex) VALUES ('engine-b', 2)");
            var factory = new CDBFactory(SetupType.LocalNode);
            using (var db = factory.GetVirusScanListDB())
            {
                Assert.True(db.Init(_product.AvapicfgPath));
                Assert.True(db.UpdateRule(new VirusScanList { Enabled = false, StopScanEngine = true, ScanThreshold = 2 }));
                VirusScanList list = db.GetVirusScanRule();
                Assert.True(!list.Enabled && list.StopScanEngine && list.ScanThreshold == 2);
                // Engine b moved to index 0 now sorts before engine a at index 1.
                Assert.True(db.UpdatePriority(new Priority { RuleId = "engine-b", Index = 0 }));
                Assert.Equal(new[] { "engine-b", "engine-a" }, db.GetVirusScanListPriorityRules().OrderBy(x => x.Index).Select(x => x.RuleId));
                // An ID with no engine row gives false.
                Assert.False(db.UpdatePriority(new Priority { RuleId = "no-such-engine", Index = 3 }));
            }
            using (var db = factory.GetVirusScanDB())
            {
                Assert.True(db.Init(_product.AvapicfgPath));
                Assert.True(db.UpdateRule(new VirusScan { ID = "engine-a", Enabled = true }));
                // A second update with the same ID changes that rule: one rule is stored, and it
                // is disabled.
                Assert.True(db.UpdateRule(new VirusScan { ID = "engine-a", Enabled = false }));
                Assert.False(db.GetVirusScanRules().Single().Enabled);
            }
            using (var db = factory.GetTrojanDB())
            {
                Assert.True(db.Init(_product.AvapicfgPath));
                Assert.True(db.UpdateRule(new Trojan { ID = "trojan", Enabled = false }));
                Assert.False(db.GetTrojanRule().Enabled);
            }
            using (var db = factory.GetEmailExploitDB())
            {
                Assert.True(db.Init(_product.AvapicfgPath));
                Assert.True(db.UpdateRule(new EmailExploitConfiguration { ID = "emailexploit", Enabled = false }));
                Assert.False(db.GetEmailExploitRule().Enabled);
                Assert.True(db.AddEmailExploitList(new List<EmailExploitListItem> { new EmailExploitListItem { ID = "iframe", Enabled = true }, new EmailExploitListItem { ID = "mime", Enabled = true } }));
                // An existing ID is changed rather than added again, so only the first item stays
                // enabled.
                Assert.True(db.AddEmailExploitList(new List<EmailExploitListItem> { new EmailExploitListItem { ID = "mime", Enabled = false } }));
                Assert.Equal(new[] { "iframe" }, db.GetEmailExploitList().Where(x => x.Enabled).Select(x => x.ID));
            }
        }
    }
}
