/*
 * Runs the quarantine action plugin through the Node and Pipeline helpers and checks what each
 * scan result leads to. Node holds a node's settings and quarantine stores, and Pipeline loads the
 * plugin by type name. Process takes a raw mail and a scan result XML and returns a status line
 * whose end lists the actions taken. Tests then inspect the store folders, the pickup folder for
 * the administrator's action form, and the harvest audit log. Settings are changed through
 * EditSettings before the pipeline that should see them is created, except where a test switches a
 * host on while its pipeline is running.
 */
using System.IO;
using System.Linq;
using Quar.QA.Tests;
using Xunit;

namespace MEC.QAS.QuarantineAction.Tests
{
    public class QAPluginTests
    {
        /// <summary>
        /// Assembly-qualified name of the plugin type the pipeline loads.
        /// </summary>
        private const string Plugin = "MEC.QAS.QAPlugin, MEC.QAS.QuarantineAction";

        /// <summary>
        /// A minimal CRLF-delimited message; the body line is what the stored message.eml must
        /// contain.
        /// </summary>
        private static string Mail(string to)
        {
            return "From: Billing <billing@remote.test>\r\nTo: " + to + "\r\nSubject: Your invoice\r\nMessage-ID: <7@remote.test>\r\n" +
                   "Date: Thu, 10 Dec 2026 10:05:00 +0000\r\n\r\nPlease see the attachment.\r\n";
        }

        // An attachment found infected by the virus scanning engines (plugin 1), and the rule it infringed.
        private static string Scan(string block = "true", string actionType = "0")
        {
            // The threat's partid P2 points at the invoice.com attachment part. BLOCK and
            // ACTIONTYPE go into the rule's values: the defaults quarantine, ACTIONTYPE 1 deletes,
            // and BLOCK false takes no action.
            return "<ScanResult Direction='0' PluginId='1'><ThreatReport><threat><threatpluginid>1</threatpluginid><partid>P2</partid>" +
                   "<threatdetail>EICAR-Test-File</threatdetail><threaterror /><isitemlevel>false</isitemlevel></threat></ThreatReport>" +
                   "<messageobject><bodyparts><body><size>27</size><content-type>text/plain</content-type><partid>P1</partid></body>" +
                   "<attachment><size>68</size><filename>invoice.com</filename><partid>P2</partid></attachment></bodyparts></messageobject>" +
                   "<Rule Uri='Rule://virusscanning/1'><Value Name='BLOCK' Type='Boolean'>" + block + "</Value>" +
                   "<Value Name='ACTIONTYPE' Type='Int32'>" + actionType + "</Value><Value Name='RECORDID'>1</Value></Rule></ScanResult>";
        }

        [Fact]
        public void BlockedItemIsQuarantinedAndTheActionFormSent()
        {
            using (var node = new Node(false))
            {
                // ENABLEQAF is switched on so that quarantining also sends the administrator an
                // action form into the pickup folder.
                node.EditSettings(c => { }, r => Node.SetRuleValue(r, "Rule://general/<General>", "ENABLEQAF", "true"));
                using (var pipeline = new Pipeline(node, Plugin))
                {
                    Assert.EndsWith("processed; actions [Quarantined]; action 0 -> 0", pipeline.Process(Mail("user@localhost"), Scan()));

                    string item = Path.Combine(node.Stores, "Malware", Assert.Single(node.Items("Malware")));
                    Assert.Contains("Please see the attachment.", File.ReadAllText(Path.Combine(item, "message.eml")));
                    Assert.Contains("<property name=\"ItemAddrTo\" type=\"System.String\">SMTP:user@localhost</property>", File.ReadAllText(Path.Combine(item, "properties.xml")));
                    string form = File.ReadAllText(Assert.Single(Directory.GetFiles(pipeline.Pickup)));
                    Assert.StartsWith("X-Sender: administrator@localhost\r\nX-Receiver: administrator@localhost\r\n", form);
                    Assert.Contains("Subject: Quarantined: Your invoice", form);
                    // The form refers to the item by the eight characters that follow the first
                    // character of its folder name.
                    Assert.Contains("look for item " + Path.GetFileName(item).Substring(1, 8), form);
                }
            }
        }

        [Fact]
        public void DeleteRulesDeleteAndUnblockedRulesLeaveTheItem()
        {
            using (var node = new Node(false))
            using (var pipeline = new Pipeline(node, Plugin))
            {
                // A delete rule produces a Deleted action, and an unblocked rule produces an empty
                // action list; neither leaves an item in the store.
                Assert.EndsWith("actions [Deleted]; action 0 -> 0", pipeline.Process(Mail("user@localhost"), Scan(actionType: "1")));
                Assert.EndsWith("processed; actions []; action 0 -> 0", pipeline.Process(Mail("user@localhost"), Scan(block: "false")));
                Assert.Empty(node.Items("Malware"));
            }
        }

        [Fact]
        public void ItemForUnknownLocalRecipientsOnlyIsDiscardedAndAudited()
        {
            using (var node = new Node(false))
            {
                string log = Path.Combine(node.Dir, "harvest.csv");
                // Turns on directory harvest protection, with its CSV audit log in the node's
                // folder.
                node.EditSettings(c => { }, r =>
                {
                    Node.SetRuleValue(r, "Rule://quardirharvest/1", "ENABLED", "true");
                    Node.SetRuleValue(r, "Rule://quardirharvest/1", "LOGFILE", log);
                });
                using (var pipeline = new Pipeline(node, Plugin))
                {
                    // Both recipients are unknown local addresses, so the mail is discarded rather
                    // than quarantined, and one audit line names both of them.
                    Assert.Contains("discarded", pipeline.Process(Mail("nobody@localhost, noone@localhost"), Scan()));
                    Assert.Empty(node.Items("Malware"));
                    Assert.EndsWith("\",\"Directory Harvest Protection\",\"<7@remote.test>\",\"Your invoice\",\"billing@remote.test\"," +
                                 "\"nobody@localhost; noone@localhost\",\"Virus Scanning Engines\",\"EICAR-Test-File\",\"Deleted\"", File.ReadAllLines(log).Single());

                    // With one known recipient among them, the same mail is quarantined again.
                    Assert.Contains("[Quarantined]", pipeline.Process(Mail("nobody@localhost, user@localhost"), Scan()));
                    Assert.Single(node.Items("Malware"));
                }
            }
        }

        [Fact]
        public void WithACentralQuarantineTheItemGoesToTheQuarantineHost()
        {
            using (var host = new Node(true))
            using (var node = new Node(false))
            {
                // Quarantine goes to the host node, so the item is stored in the host's store and
                // no pickup folder is created on the sending node, although ENABLEQAF is on.
                node.SendQuarantineTo(host);
                node.EditSettings(c => { }, r => Node.SetRuleValue(r, "Rule://general/<General>", "ENABLEQAF", "true"));
                using (var pipeline = new Pipeline(node, Plugin))
                {
                    Assert.Contains("[Quarantined]", pipeline.Process(Mail("user@localhost"), Scan()));
                    Assert.False(Directory.Exists(pipeline.Pickup));
                }

                Assert.Empty(node.Items("Malware"));
                string item = Path.Combine(host.Stores, "Malware", Assert.Single(host.Items("Malware")));
                Assert.Contains("SMTP:user@localhost;", File.ReadAllText(Path.Combine(item, "properties.xml")));
            }
        }

        [Fact]
        public void ItemsQuarantinedWhileTheHostWasAwayAreMovedToItAsMalwareWhenItAnswersAgain()
        {
            // The host is created with status "Off", so the first item cannot reach it and stays
            // in the node's own Malware store.
            using (var host = new Node(true, "Off"))
            using (var node = new Node(false))
            {
                node.SendQuarantineTo(host);
                using (var pipeline = new Pipeline(node, Plugin))
                {
                    pipeline.Process(Mail("user@localhost"), Scan());
                    string kept = Assert.Single(node.Items("Malware"));

                    // Switching the host to Master opens its quarantine service. The next
                    // processed mail then moves the kept item across as well, so the host ends
                    // with both items as Malware and none as Spam.
                    host.EditSettings(c => c.Element("MultiNodeSetup").SetElementValue("Status", "Master"));
                    Node.WaitFor(host.QuarantineServiceOpen);
                    pipeline.Process(Mail("user@localhost"), Scan());
                    Node.WaitFor(() => node.Items("Malware").Length == 0);

                    Assert.Empty(node.Items("Malware"));
                    Assert.Contains(kept, host.Items("Malware"));
                    Assert.Equal(2, host.Items("Malware").Length);
                    Assert.Empty(host.Items("Spam"));
                }
            }
        }
    }
}
