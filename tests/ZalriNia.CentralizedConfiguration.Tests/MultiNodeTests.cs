/*
 * Exercises the multi-node synchronisation of configuration lists against two real nodes started
 * in this process. TwoNodes builds a master and a slave, and xUnit hands the same pair to every
 * MultiNodeTests test, so entries and timestamps build up across tests in whatever order they run.
 * Tests drive each node's configuration service through Node.Call, as a peer node would, and reach
 * the plugin's handlers and the master's transfer queue through Node.Client. Each test therefore
 * uses addresses of its own, reads the current timestamp before building a change, and asserts
 * with Contains or Subset. PluginTests starts nodes of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MEC.Configuration.Base;
using MEC.Configuration.Base.AdvancedEmailSecurityRules;
using MEC.Configuration.Base.ControlLists;
using Xunit;

// Nodes of two test classes at once slow each other's timers past the tests' waits.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalriNia.CentralizedConfiguration.Tests
{
    // A master and a slave on this machine; the master lists the slave and a node that cannot be reached.
    // The slave listed as localhost is this machine to the master, which then sends it no changes of its own.
    public class TwoNodes : IDisposable
    {
        public readonly Node Master, Slave;
        /// <summary>
        /// Never reached: the .invalid domain does not resolve and nothing listens on port 1, so
        /// transfers queued for it stay in the master's queue.
        /// </summary>
        public static readonly CentralizationHost Unreachable = new CentralizationHost { Server = "other.invalid", ConfigurationPort = "1" };

        public TwoNodes() : this("localhost")
        {
        }

        /// <summary>
        /// The master is built first and is its own master (port 0); the slave takes the master's
        /// port as its RemotePort. The slave's entry can go into the master's HostNames only once
        /// the slave has its port, so the master's settings are rewritten afterwards, keeping
        /// Unreachable ahead of it.
        /// </summary>
        internal TwoNodes(string slaveServer)
        {
            Master = new Node(MultiNodeStatus.Master, 0, Unreachable);
            Slave = new Node(MultiNodeStatus.Slave, Master.Port);
            Master.Write("ProductSettings.xml", File.ReadAllText(Path.Combine(Master.Dir, "ProductSettings.xml")).Replace("</HostNames>",
                "<Host><Server>" + slaveServer + "</Server><ConfigurationPort>" + Slave.Port + "</ConfigurationPort><URL /></Host></HostNames>"));
        }

        public void Dispose()
        {
            Slave.Dispose();
            Master.Dispose();
        }
    }

    public class MultiNodeTests : IClassFixture<TwoNodes>
    {
        private readonly Node _master, _slave;

        public MultiNodeTests(TwoNodes nodes)
        {
            _master = nodes.Master;
            _slave = nodes.Slave;
        }

        /// <summary>
        /// Builds the change one node sends another. On the slave, the tests below expect three
        /// cases. An OldUpdateDate equal to the slave's stamp is applied and moves the stamp. A
        /// NewUpdateDate before the stamp is applied and keeps the stamp. An OldUpdateDate after
        /// the stamp starts a download instead.
        /// </summary>
        private static GWContract Whitelist(string sender, DateTime newDate, DateTime oldDate, params string[] emails)
        {
            return new GWContract
            {
                SenderMachineName = sender,
                NewUpdateDate = newDate,
                OldUpdateDate = oldDate,
                AllGlobalWhitelist = new List<string>(emails).ConvertAll(e => new GlobalWhitelist(e, EmailType.Email, ""))
            };
        }

        private static DateTime Stamp(Node node)
        {
            return node.Call(c => c.GetModuleTimestamp(Module.GlobalWhitelist));
        }

        [Fact]
        public void SlaveChangeIsWrittenOnTheMasterQueuedForTheOtherNodesAndServedInPages()
        {
            // One minute past the master's stamp, so this change is the newest it holds; no
            // transfer goes back to the sender (last assert).
            DateTime stamp = Stamp(_master).AddMinutes(1);
            _master.Call(c => c.AddToMasterGlobalWhitelist(Whitelist("slave.invalid", stamp, DateTime.MinValue, "a@paged.test", "b@paged.test", "c@paged.test")));

            Assert.Subset(new HashSet<string>(_master.GlobalWhitelist()), new HashSet<string> { "a@paged.test", "b@paged.test", "c@paged.test" });
            int size = _master.Call(c => c.GetGlobalWhitelistSizeFromMaster());
            var pages = new List<string>();
            // Pages are 1-based and fetched while (page - 1) * 2 < size. For a size of 5, pages 1,
            // 2 and 3 start at entries 0, 2 and 4; page 4 would start at 6, so the loop stops.
            for (int page = 1; (page - 1) * 2 < size; page++)
                pages.AddRange(_master.Call(c => c.GetGlobalWhitelistFromMaster(new ChunkSize { PageNumber = page, PageSize = 2 })).AllGlobalWhitelist.ConvertAll(e => e.Email));
            // Equal compares in order, and it holds only while the list fits in the single page of
            // 100 that GlobalWhitelist reads.
            Assert.Equal(_master.GlobalWhitelist(), pages);
            Assert.Equal(stamp.ToString("s"), Stamp(_master).ToString("s"));
            // one transfer for each node but the master and the sender; the one that cannot be reached stays queued
            Assert.Contains(string.Format("{0} {1} other.invalid", Module.GlobalWhitelist, MultiNodeAction.Add), _master.Client.Transfers());
            Assert.DoesNotContain(_master.Client.Transfers(), t => t.EndsWith("slave.invalid"));
        }

        [Fact]
        public void MasterChangeIsAppliedOnASlaveThatIsInStep()
        {
            DateTime local = Stamp(_slave);
            // In step: the change follows the slave's own stamp, so it is applied and the stamp
            // moves five seconds on.
            _slave.Call(c => c.AddToSlaveGlobalWhitelist(Whitelist("master.invalid", local.AddSeconds(5), local, "x@step.test")));

            Assert.Contains("x@step.test", _slave.GlobalWhitelist());
            Assert.Equal(local.AddSeconds(5).ToString("s"), Stamp(_slave).ToString("s"));
        }

        [Fact]
        public void SlaveBehindTheMasterDownloadsEverythingAndOneAheadAppliesWithoutMovingItsTimestamp()
        {
            _master.Call(c => c.AddToMasterGlobalWhitelist(Whitelist("slave.invalid", Stamp(_master).AddMinutes(1), DateTime.MinValue, "m@behind.test")));
            DateTime local = Stamp(_slave);

            // Ahead: both dates lie before the slave's stamp, so the entry is applied and the
            // stamp stays.
            _slave.Call(c => c.AddToSlaveGlobalWhitelist(Whitelist("master.invalid", local.AddMinutes(-1), local.AddMinutes(-2), "y@ahead.test")));
            Assert.Contains("y@ahead.test", _slave.GlobalWhitelist());
            Assert.Equal(local.ToString("s"), Stamp(_slave).ToString("s"));

            // Behind: the change follows a stamp an hour after the slave's. The entry is not
            // applied; a download from the master starts instead and ends after the call returns,
            // hence the polling for the master's entry.
            _slave.Call(c => c.AddToSlaveGlobalWhitelist(Whitelist("master.invalid", local.AddHours(2), local.AddHours(1), "z@behind.test")));
            Node.Until(() => _slave.GlobalWhitelist().Contains("m@behind.test"));
            Assert.DoesNotContain("z@behind.test", _slave.GlobalWhitelist());
        }

        [Fact]
        public void SlaveWhoseDownloadFailedWhileTheMasterWasAway_TakesTheNextChange()
        {
            string settings = File.ReadAllText(Path.Combine(_slave.Dir, "ProductSettings.xml"));
            // Any download the slave starts now fails; the finally restores the file because later
            // tests share this slave.
            _slave.Write("ProductSettings.xml", settings.Replace("<RemotePort>" + _master.Port + "</RemotePort>", "<RemotePort>1</RemotePort>"));
            try
            {
                DateTime local = Stamp(_slave);
                _slave.Call(c => c.AddToSlaveGlobalWhitelist(Whitelist("master.invalid", local.AddHours(2), local.AddHours(1), "v@away.test")));
                Thread.Sleep(2000); // the download it starts fails at once: nothing listens on port 1
                // Retries the in-step change until the call goes through without an exception,
                // within Until's 30 seconds; the slave must still take it after the failed
                // download.
                Node.Until(() =>
                {
                    _slave.Call(c => c.AddToSlaveGlobalWhitelist(Whitelist("master.invalid", local.AddSeconds(5), local, "w@away.test")));
                    return true;
                });
                Assert.Contains("w@away.test", _slave.GlobalWhitelist());
            }
            finally
            {
                _slave.Write("ProductSettings.xml", settings);
            }
        }

        [Fact]
        public void DownloadTakesTheMasterListAndTimestamp()
        {
            _master.Call(c => c.AddToMasterGlobalWhitelist(Whitelist("slave.invalid", Stamp(_master).AddMinutes(1), DateTime.MinValue, "d@download.test")));
            _slave.Client.InitializeGlobalWhitelistDownload();

            // Every entry of the master's list must be on the slave, which may hold more, such as
            // entries sent only to it.
            Assert.Subset(new HashSet<string>(_slave.GlobalWhitelist()), new HashSet<string>(_master.GlobalWhitelist()));
            Assert.Equal(Stamp(_master).ToString("s"), Stamp(_slave).ToString("s"));
            Assert.Empty(_master.Call(c => c.GetVirusScanListPriorityListFromMaster()).PriorityList);

            // An exploit list with no items still carries its timestamp, and the download gives
            // the slave the master's.
            DateTime exploits = _master.Call(c => c.GetModuleTimestamp(Module.EmailExploitList)).AddMinutes(1);
            _master.Call(c => c.AddToMasterEmailExploitList(new EELContract { SenderMachineName = "slave.invalid", NewUpdateDate = exploits, EmailExploitList = new List<EmailExploitListItem>() }));
            _slave.Client.InitializeEmailExploitListDownload();
            Assert.Equal(exploits.ToString("s"), _slave.Call(c => c.GetModuleTimestamp(Module.EmailExploitList)).ToString("s"));
        }

        [Fact]
        public void PumpDeliversQueuedTransfersAndDeletesThemAndDropsThoseForUnknownNodes()
        {
            DateTime local = Stamp(_slave);
            // Writes rows straight into the master's queue: localhost is in its HostNames,
            // gone.invalid is not. Both follow the slave's stamp, so p arrives in step.
            _master.Client.Queue("p@pump.test", "localhost", local.AddSeconds(1), local);
            _master.Client.Queue("q@pump.test", "gone.invalid", local.AddSeconds(1), local);

            Node.Until(() => _slave.GlobalWhitelist().Contains("p@pump.test"));
            // Only the unreachable node's rows may remain: delivered rows are deleted, the
            // unlisted node's row is dropped.
            Node.Until(() => !_master.Client.Transfers().Exists(t => !t.EndsWith("other.invalid")));
            Assert.DoesNotContain("q@pump.test", _slave.GlobalWhitelist());
        }

        [Fact]
        public void DiagnosticsAnswerFromTheSettings()
        {
            // Call does not catch, so getting past this line means the service answered.
            _master.Call(c => c.TestConnection());
            Assert.True(_master.Call(c => c.IsModuleEnabled(Module.GlobalWhitelist)));
            Assert.True(_master.Call(c => c.IsSMTPMode()));

            string settings = File.ReadAllText(Path.Combine(_master.Dir, "ProductSettings.xml"));
            // The node reads the changed file later, hence the polling.
            _master.Write("ProductSettings.xml", settings.Replace("<IsGlobalBLEnabled>true", "<IsGlobalBLEnabled>false"));
            Node.Until(() => !_master.Call(c => c.IsModuleEnabled(Module.GlobalBlacklist)));
            Assert.True(_master.Call(c => c.IsModuleEnabled(Module.GlobalWhitelist)));
            _master.Write("ProductSettings.xml", settings);
        }
    }

    public class PluginTests
    {
        [Fact]
        public void MasterTicketCertificateReachesTheSlaveOnTheTimer()
        {
            using (var nodes = new TwoNodes("127.0.0.2")) // a loopback address that is not this machine's name
            {
                string tickets = Path.Combine(nodes.Master.Dir, "Product", "attendant", "Data", "tickets");
                Directory.CreateDirectory(tickets);
                File.WriteAllText(Path.Combine(tickets, "cert1.prp"), "<TMCertificateProps />");
                File.WriteAllBytes(Path.Combine(tickets, "cert1.bin"), new byte[] { 1, 2, 3 });

                string copy = Path.Combine(nodes.Slave.Dir, "Product", "attendant", "Data", "tickets", "cert1.bin");
                // Polls until the slave's copy exists with all three bytes, within Until's 30
                // seconds.
                Node.Until(() => File.Exists(copy) && File.ReadAllBytes(copy).Length == 3);
            }
        }

        [Fact]
        public void PluginOpensTheServiceAndFollowsTheSettings()
        {
            using (var node = new Node(MultiNodeStatus.Master, 0))
            {
                string settings = File.ReadAllText(Path.Combine(node.Dir, "ProductSettings.xml"));
                node.Write("ProductSettings.xml", settings.Replace("<Status>Master</Status>", "<Status>Off</Status>"));
                // With Status Off, polls until TestConnection throws.
                Node.Until(() => { try { node.Call(c => c.TestConnection()); return false; } catch (Exception) { return true; } });

                node.Write("ProductSettings.xml", settings);
                Node.Until(() => { node.Call(c => c.TestConnection()); return true; });
            }
        }
    }
}
