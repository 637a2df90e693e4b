/*
 * Checks how configuration module names and multi-node actions line up, and that contracts survive
 * serialization. The first test asserts that each module a transfer row is written under has the
 * same enum value as the key its handler is registered under. It also checks that action aliases
 * collapse to Add, Delete and Update, and that a module alias serialized by name reads back as the
 * registered module. The second test round-trips a certificate contract and a content rule through
 * the shared data contract serializer, checking the sender, the payload and the rule's ID.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using MEC.Configuration.Base;
using MEC.Configuration.Base.ContentFilteringRules;
using Xunit;

namespace MEC.Configuration.Base.Tests
{
    public class MultiNodeTests
    {
        // The keys the transfer handlers are registered under (001 TransferHandler*RegistrationHelper).
        private static readonly Module[] Registered =
        {
            Module.AutoWhitelist, Module.GlobalBlacklist, Module.GlobalWhitelist, Module.PersonalWhitelist,
            Module.PersonalBlacklist, Module.TemplateManager, Module.GeneralSettings, Module.Autoupdate,
            Module.Plugins, Module.Antispam, Module.LocalDomains, Module.AccessControl, Module.PerimeterSmtpServer,
            Module.HtmlSanitizer, Module.KeywordFilteringRule, Module.KeywordFilteringAttachment,
            Module.KeywordFilteringBody, Module.KeywordFilteringSubject, Module.KeywordFilteringUser,
            Module.AdvancedContentFiltering, Module.AdvancedContentFilteringUser, Module.AttachmentFilteringRule,
            Module.AttachmentFilteringAttachment, Module.AttachmentFilteringUser, Module.DecompressionEngine,
            Module.DecompressionEngineExclusion, Module.VirusScanList, Module.VirusScan, Module.VirusScanListPriority,
            Module.Trojan, Module.EmailExploit, Module.EmailExploitList
        };

        [Fact]
        public void TransferRowsWrittenUnderOneNameFindTheHandlerRegisteredUnderAnother()
        {
            // Each handler key must appear only once, or two handlers would share a key.
            Assert.Equal(Registered.Length, Registered.Distinct().Count());

            // Module a transfer row is written under (002 *_Multi_DBHandler, 001 master forwards) -> handler key.
            var rows = new[]
            {
                (Module.Spam, Module.GlobalWhitelist), (Module.GlobalBL, Module.GlobalBlacklist),
                (Module.PersonalWL, Module.PersonalWhitelist), (Module.AUTOWHITELIST, Module.PersonalBlacklist),
                (Module.ContentCheck, Module.KeywordFilteringRule), (Module.KeywordFiltering, Module.KeywordFilteringRule),
                (Module.ContentCheck_Attachment_List, Module.KeywordFilteringAttachment),
                (Module.ContentCheck_Body_List, Module.KeywordFilteringBody),
                (Module.ContentFiltering_KeywordFilteringSubject, Module.KeywordFilteringSubject),
                (Module.ContentCheck_RuleUsers, Module.KeywordFilteringUser),
                (Module.ContentFiltering, Module.AdvancedContentFiltering),
                (Module.ContentFilteringAdUsers, Module.AdvancedContentFilteringUser),
                (Module.ATTACHMENTFILTERING, Module.AttachmentFilteringRule),
                (Module.AttachmentFilteringRuleUser, Module.AttachmentFilteringUser),
                (Module.DecompressionEngine_Exlusion, Module.DecompressionEngineExclusion),
                (Module.ControlListGeneralSettings, Module.GeneralSettings), (Module.ControlLists, Module.GeneralSettings),
                (Module.ControlLists_Autoupdate, Module.Autoupdate), (Module.ControlListPluginGroup, Module.Plugins),
                (Module.ControlLists_Antispam, Module.Antispam), (Module.LocalDomain, Module.LocalDomains),
                (Module.PerimeterSmtp, Module.PerimeterSmtpServer), (Module.ACCESS_CONTROL, Module.AccessControl),
                (Module.htmlSanitizer, Module.HtmlSanitizer), (Module.VIRUS_SCAN, Module.VirusScan),
                (Module.AVVirusScanList, Module.VirusScanList), (Module.AVVirusScanListPriority, Module.VirusScanListPriority)
            };
            // Each row passes only when both names are the same enum value, which is how a row
            // finds its handler. The failure message gives the row's index in the array.
            foreach (var row in rows)
                Assert.True(row.Item1 == row.Item2, "row " + Array.IndexOf(rows, row) + " finds no handler");

            // The transfer handlers act on Add, Delete and Update only.
            Assert.Equal(MultiNodeAction.Add, MultiNodeAction.ADD_OR_UPDATE);
            Assert.Equal(MultiNodeAction.Add, MultiNodeAction.Insert);
            Assert.Equal(MultiNodeAction.Delete, MultiNodeAction.REMOVE);
            Assert.Equal(MultiNodeAction.Update, MultiNodeAction.CloudUpdate);

            // A module travels over WCF by name: an alias comes back as the same module.
            Assert.Equal(Module.GlobalWhitelist, RoundTrip(Module.GWL));
        }

        [Fact]
        public void ContractsAndTransferRowsKeepTheSenderAndThePayload()
        {
            var fresh = new TMContract();
            // A contract that is only constructed already names this machine as its sender.
            Assert.Equal(Environment.MachineName, fresh.SenderMachineName);

            var sent = new TMContract
            {
                SenderMachineName = "node-a",
                CertificateID = "42",
                Certificate = new MemoryStream(new byte[] { 1, 2, 3 }),
                Properties = new TMCertificateProps()
            };
            var received = RoundTrip(sent);
            Assert.Equal("node-a", received.SenderMachineName);
            Assert.Equal("42", received.CertificateID);
            // The certificate bytes survive the round trip, and the cast requires the deserialized
            // stream to be a MemoryStream.
            Assert.Equal(new byte[] { 1, 2, 3 }, ((MemoryStream)received.Certificate).ToArray());

            // A new rule names itself, and the other nodes keep that name.
            var rule = new ContentChecking { DisplayName = "rule" };
            rule.Users.Add(new RuleUsers { UserID = "user", RuleType = "include" });
            var copy = RoundTrip(rule);
            // The rule has a non-empty ID although the test never set one, and the copy must keep
            // that same ID.
            Assert.False(string.IsNullOrEmpty(rule.ID));
            Assert.Equal(rule.ID, copy.ID);
            Assert.Equal("user", copy.Users.Single().UserID);
        }

        /// <summary>
        /// Writes value with the factory's serializer, then reads it back from a copy of the bytes
        /// using a UTF-8 text reader with default quotas.
        /// </summary>
        private static T RoundTrip<T>(T value)
        {
            var serializer = DataContractSerializerFactory.GetSerializer(typeof(T));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, value);
            var reader = XmlDictionaryReader.CreateTextReader(new MemoryStream(stream.ToArray()), Encoding.UTF8, new XmlDictionaryReaderQuotas(), null);
            return (T)serializer.ReadObject(reader);
        }
    }
}
