/*
 * Runs the quarantine action plugin through the pipeline example against fresh nodes, with one
 * spam scan result, and checks where each mail ends up. That can be the local Spam store with its
 * recipient list, message and properties, or a preview folder for listed recipients. It can also
 * be the pickup folder tagged as spam under a store size limit, or a quarantine host's store,
 * including items moved there once the host answers again. Every test builds and disposes its own
 * nodes and pipeline, pipeline first.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Quar.QA.Tests
{
    public class QuarantineActionTests
    {
        private const string Plugin = "Quar.QA.QuarantineAction, Quar.QA";
        /// <summary>
        /// The one scan result every test sends; each expected result shows its action 2048 turned
        /// into 0.
        /// </summary>
        private const string Scan = "<ScanResult Direction='0' Action='2048' PluginId='4' BlockReport='Bayesian analysis' />";

        private static string Mail(string subject, string to = "user@localhost, other@localhost")
        {
            return "From: Offers <offers@spam.test>\r\nTo: " + to + "\r\nSubject: " + subject + "\r\nMessage-ID: <" + subject.Length +
                   "@spam.test>\r\n\r\nBuy now.\r\n";
        }

        [Fact]
        public void SpamIsQuarantinedForItsRecipients()
        {
            using (var node = new Node(false))
            using (var pipeline = new Pipeline(node, Plugin))
            {
                // Besides the action change, the result must report no further actions.
                Assert.EndsWith("processed; actions []; action 2048 -> 0", pipeline.Process(Mail("Cheap watches"), Scan));

                string item = Path.Combine(node.Stores, "Spam", Assert.Single(node.Items("Spam")));
                // users.txt lists the To addresses in header order, one per line.
                Assert.Equal(new[] { "user@localhost", "other@localhost" }, File.ReadAllLines(Path.Combine(item, "users.txt")));
                Assert.Contains("Subject: Cheap watches", File.ReadAllText(Path.Combine(item, "message.eml")));
                Assert.Contains("<threatdetail>Bayesian analysis</threatdetail>", File.ReadAllText(Path.Combine(item, "properties.xml")));
            }
        }

        [Fact]
        public void PreviewRecipientsGetACopyInsteadOfQuarantine()
        {
            using (var node = new Node(false))
            using (var pipeline = new Pipeline(node, Plugin, "QuarPre", "1", "QuarPreFolder", Path.Combine(node.Dir, "preview"), "QuarPreEmails", "User@localhost"))
            {
                Assert.EndsWith("action 2048 -> 0", pipeline.Process(Mail("Preview me", "user@localhost"), Scan));
                Assert.Contains("Subject: Preview me", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(node.Dir, "preview")))));
                Assert.Empty(node.Items("Spam"));

                // A recipient who is not on the preview list is quarantined as usual.
                pipeline.Process(Mail("Quarantine me", "other@localhost"), Scan);
                Assert.Single(node.Items("Spam"));
            }
        }

        [Fact]
        public void BelowTheFreeSpaceLimitTheMailIsDeliveredTaggedAsSpam()
        {
            using (var node = new Node(false))
            using (var pipeline = new Pipeline(node, Plugin, "QuarantineStoreSizeMB", "100"))
            {
                Assert.EndsWith("action 2048 -> 0", pipeline.Process(Mail("Cheap watches"), Scan));

                Assert.Empty(node.Items("Spam"));
                string delivered = File.ReadAllText(Assert.Single(Directory.GetFiles(pipeline.Pickup)));
                // Delivery adds an X-Sender header and one X-Receiver header per recipient, in To
                // order, and leaves the body unchanged.
                Assert.Contains("X-Sender: offers@spam.test\r\nX-Receiver: user@localhost\r\nX-Receiver: other@localhost\r\n", delivered);
                Assert.Contains("Subject: [SPAM] Cheap watches\r\n", delivered);
                Assert.EndsWith("\r\n\r\nBuy now.\r\n", delivered);
            }
        }

        [Fact]
        public void WithACentralQuarantineTheSpamGoesToTheQuarantineHost()
        {
            using (var host = new Node(true))
            using (var node = new Node(false))
            {
                // The node is pointed at the host before the pipeline is built, so the plugin
                // starts with the remote setting.
                node.SendQuarantineTo(host);
                using (var pipeline = new Pipeline(node, Plugin))
                    pipeline.Process(Mail("Cheap watches"), Scan);

                Assert.Empty(node.Items("Spam"));
                string item = Path.Combine(host.Stores, "Spam", Assert.Single(host.Items("Spam")));
                Assert.Equal(new[] { "user@localhost", "other@localhost" }, File.ReadAllLines(Path.Combine(item, "users.txt")));
            }
        }

        [Fact]
        public void ItemsQuarantinedWhileTheHostWasAwayAreMovedToItWhenItAnswersAgain()
        {
            // The host starts with multi-node off, so its quarantine service is closed.
            using (var host = new Node(true, "Off"))
            using (var node = new Node(false))
            {
                node.SendQuarantineTo(host);
                using (var pipeline = new Pipeline(node, Plugin))
                {
                    pipeline.Process(Mail("While away"), Scan);
                    // With the host away, the item is kept in the node's own store.
                    string kept = Assert.Single(node.Items("Spam"));

                    host.EditSettings(c => c.Element("MultiNodeSetup").SetElementValue("Status", "Master"));
                    // Once the host accepts connections again, the next mail is what the test uses
                    // to have the kept item moved; the wait ends when the node's store is empty.
                    Node.WaitFor(host.QuarantineServiceOpen);
                    pipeline.Process(Mail("Host is back"), Scan);
                    Node.WaitFor(() => node.Items("Spam").Length == 0);

                    Assert.Empty(node.Items("Spam"));
                    Assert.Contains(kept, host.Items("Spam"));
                    // Two items: the kept one moved over and the new one.
                    Assert.Equal(2, host.Items("Spam").Length);
                }
            }
        }
    }
}
