/*
 * Checks what handlers built for a multi-node setup write to the transfers database, and how
 * CHelper compares an incoming module timestamp with the local one. It also checks how the ticket
 * and template handlers store files and hand them back. Transfer rows are read through the
 * fixture, and their Xml column is deserialized with the serializer DataContractSerializerFactory
 * gives for the expected contract type. Tests share the fixture's databases and folders, so the
 * transfer test looks only at rows added after it starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using MEC.Configuration.Base;
using MEC.Configuration.Base.AntiVirusRules;
using MEC.Configuration.Base.ContentFilteringRules;
using MEC.Configuration.Base.ControlLists;
using ZalriNia.ControlLists.AWL;
using ZalriNia.ControlLists.GWL;
using ZalriNia.ControlLists.TemplateManager;
using ZalriNia.ControlLists.TicketManager;
using Xunit;

namespace ZalriNia.ControlLists.Tests
{
    // What a node records for the others (transfer rows), the modules' timestamps, and the ticket and template files.
    [Collection("Product")]
    public class MultiNodeTests
    {
        private readonly ProductFixture _product;

        public MultiNodeTests(ProductFixture product)
        {
            _product = product;
        }

        /// <summary>
        /// Turns one transfer row's XML into T using the serializer DataContractSerializerFactory
        /// gives for T; the cast fails if the XML holds another type.
        /// </summary>
        private static T Read<T>(string xml)
        {
            using (var reader = XmlReader.Create(new StringReader(xml)))
                return (T)DataContractSerializerFactory.GetSerializer(typeof(T)).ReadObject(reader);
        }

        [Fact]
        public void MultiNodeHandlersRecordTransferRows()
        {
            // The parameterless factory is expected to give the local handler type, not the
            // multi-node one.
            Assert.IsType<CGWL_DBHandler>(new CDBFactory().GetGlobalWhitelistDB());
            var factory = new CDBFactory(SetupType.MultiNode);
            // Rows already present come from other tests, so their count is kept and skipped
            // later; rules keeps the local keyword rule count to compare at the end.
            int before = _product.Transfers().Length, rules;
            using (var kf = new CDBFactory(SetupType.LocalNode).GetKeywordFilteringDB())
            {
                Assert.True(kf.Init(_product.AvapicfgPath));
                rules = kf.GetNumberOfKeywordFilteringRules();
            }
            using (var gwl = factory.GetGlobalWhitelistDB())
            using (var awl = factory.GetAutoWhitelistDB())
            using (var kf = factory.GetKeywordFilteringDB())
            using (var vs = factory.GetVirusScanDB())
            {
                Assert.IsType<CGWL_Multi_DBHandler>(gwl);
                Assert.IsType<CAWL_Multi_DBHandler>(awl);
                Assert.True(gwl.Init(_product.ControlListsPath) && awl.Init(_product.ControlListsPath));
                Assert.True(kf.Init(_product.AvapicfgPath) && vs.Init(_product.AvapicfgPath));
                Assert.True(gwl.AddOrUpdate(new List<GlobalWhitelist> { new GlobalWhitelist("a@multi.com", EmailType.Email, null),
                    new GlobalWhitelist("b@multi.com", EmailType.Email, null), new GlobalWhitelist("c@multi.com", EmailType.Email, null) }));
                // The lookup adds no row: the expected sequence below lists only writes.
                Assert.True(gwl.AreEmailsWhitelisted(new[] { "c@multi.com" }, new int[0]));
                Assert.True(gwl.Update(true));
                Assert.True(awl.AddOrUpdate("d@multi.com", 1));
                Assert.True(awl.Update(true, true, 100));
                // Added through the multi-node keyword handler; the last check expects the local
                // rule count unchanged, so this is only recorded as a transfer row.
                Assert.True(kf.AddRule(new ContentChecking { DisplayName = "Recorded only" }));
                Assert.True(vs.UpdateRule(new VirusScan { ID = "engine-z", Enabled = true }));
            }

            var rows = _product.Transfers().Skip(before).ToArray();
            // Seven rows in write order: the three-address batch yields two Add rows, each Update
            // call one Update row, and the lookup none.
            Assert.Equal(new[]
            {
                Tuple.Create(Module.GlobalWhitelist, MultiNodeAction.Add), Tuple.Create(Module.GlobalWhitelist, MultiNodeAction.Add),
                Tuple.Create(Module.GlobalWhitelist, MultiNodeAction.Update), Tuple.Create(Module.AutoWhitelist, MultiNodeAction.Add),
                Tuple.Create(Module.AutoWhitelist, MultiNodeAction.Update), Tuple.Create(Module.KeywordFiltering, MultiNodeAction.Add),
                Tuple.Create(Module.VirusScan, MultiNodeAction.Update)
            }, rows.Select(r => Tuple.Create((Module)r.Item1, (MultiNodeAction)r.Item2)));
            // Joining the addresses of the first two rows gives all three in order, so the batch
            // is split across rows with nothing lost or repeated.
            Assert.Equal(new[] { "a@multi.com", "b@multi.com", "c@multi.com" },
                rows.Take(2).SelectMany(r => Read<GWContract>(r.Item3).AllGlobalWhitelist).Select(x => x.Email));
            // Row 4 is the auto-whitelist Update and carries the limit of 100 passed to
            // Update(true, true, 100).
            Assert.Equal(100, Read<AWContract>(rows[4].Item3).MaxNumberOfEntries);
            // Row 5, the keyword Add, holds the rule itself.
            Assert.Equal("Recorded only", Read<ContentChecking>(rows[5].Item3).DisplayName);
            using (var kf = new CDBFactory(SetupType.LocalNode).GetKeywordFilteringDB())
            {
                Assert.True(kf.Init(_product.AvapicfgPath));
                Assert.Equal(rules, kf.GetNumberOfKeywordFilteringRules());
            }
        }

        [Fact]
        public void TimestampsAreComparedWithTheLocalOne()
        {
            // The time has a millisecond part, so the one-millisecond comparison below shows that
            // precision is kept when stored.
            var t = new DateTime(2024, 5, 1, 12, 30, 15, 250);
            // Before any update the Trojan state for this time is expected to be Smaller.
            Assert.Equal(TimeStampState.Smaller, CHelper.GetTimeStampState(Module.Trojan, t));
            Assert.True(CHelper.UpdateLocalTimestamp(Module.Trojan, t));
            Assert.Equal(t, CHelper.GetCurrentTimeStamp(Module.Trojan));
            // Right after Trojan is set to t, SMTPAuthenticationAttempts with the same time is
            // expected to give Same.
            Assert.Equal(TimeStampState.Same, CHelper.GetTimeStampState(Module.SMTPAuthenticationAttempts, t));
            // Against the stored t, a time one millisecond earlier gives Greater and one second
            // later gives TooOld.
            Assert.Equal(TimeStampState.Greater, CHelper.GetTimeStampState(Module.Trojan, t.AddMilliseconds(-1)));
            Assert.Equal(TimeStampState.TooOld, CHelper.GetTimeStampState(Module.Trojan, t.AddSeconds(1)));
            // Moving the stored time a day forward succeeds and is read back exactly.
            Assert.True(CHelper.UpdateLocalTimestamp(Module.Trojan, t.AddDays(1)));
            Assert.Equal(t.AddDays(1), CHelper.GetCurrentTimeStamp(Module.Trojan));
        }

        [Fact]
        public void TicketCertificatesAndTemplates()
        {
            string tickets = Path.Combine(CHelper.GetAttendantPath(), "tickets");
            var tm = new CTicketManagerHandler(tickets);
            // Each certificate is passed as a stream with default properties.
            Assert.True(tm.AddTicketManager("cert-1", new MemoryStream(new byte[] { 1, 2, 3 }), new TMCertificateProps()));
            Assert.True(tm.AddTicketManager("cert-2", new MemoryStream(new byte[] { 4 }), new TMCertificateProps()));
            // Arguments 2, 1 are expected to return the second certificate, its bytes in a
            // MemoryStream.
            TMContract second = tm.GetTicketManager(2, 1);
            Assert.Equal("cert-2", second.CertificateID);
            Assert.Equal(new byte[] { 4 }, ((MemoryStream)second.Certificate).ToArray());
            // Both new certificates start unsynched; marking one leaves only the other listed.
            Assert.Equal(new[] { "cert-1", "cert-2" }, CHelper.GetUnsynchedCertificateIDs());
            Assert.True(CHelper.SetSynchedCertificates(new List<string> { "cert-1" }));
            Assert.Equal(new[] { "cert-2" }, CHelper.GetUnsynchedCertificateIDs());

            string source = Path.Combine(_product.ConfigPath, "template-source");
            // The source folder gets a subfolder so the zip round trip also covers nested paths.
            Directory.CreateDirectory(Path.Combine(source, "images"));
            File.WriteAllText(Path.Combine(source, "notify.html"), "<p>blocked</p>");
            File.WriteAllText(Path.Combine(source, "images", "logo.txt"), "logo");
            string zip = Path.Combine(_product.ConfigPath, "template.zip");
            ZipHelper.Compress(zip, null, source);
            var templates = new CTemplateManagerHandler(Path.Combine(_product.ConfigPath, "Templates"));
            using (var stream = File.OpenRead(zip))
                Assert.True(templates.AddTemplateManager("Notify", stream));
            // GetAllTemplateNames returns paths, so only the file name is compared.
            Assert.Equal(new[] { "Notify" }, templates.GetAllTemplateNames().Select(Path.GetFileName));
            TEMContract copy = templates.GetTemplateManager("Notify");
            string check = Path.Combine(_product.ConfigPath, "template-check");
            // The returned template overwrites the zip, which is then unpacked to a separate
            // folder to check that the nested file came through unchanged.
            File.WriteAllBytes(zip, ((MemoryStream)copy.Template).ToArray());
            ZipHelper.ExtractZipFile(zip, null, check);
            Assert.Equal("logo", File.ReadAllText(Path.Combine(check, "images", "logo.txt")));
        }
    }
}
