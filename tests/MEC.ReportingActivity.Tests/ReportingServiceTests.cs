/*
 * Starts the real service host as a child process in a temporary folder and checks the reporting
 * plugin end to end. The host runs with copies of the shipped configs whose remoting port and
 * template paths are rewritten. Tests drop message files into the queue and recovery folders, wait
 * until the host has consumed them, and read the results back from the Jet database through
 * ReportReader. Administrator mails are checked as .eml files in the pickup folder. The Firebird
 * test instead writes through ReportWriter in the test process, reaching the host's notification
 * services over remoting as the plugin does. Dispose stops the host and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;
using ZalriNia.Reporting;

namespace MEC.ReportingActivity.Tests
{
    // The service host started with its shipped config, which loads the reporting plugin with its shipped config: the
    // plugin's folders (product, suite, mail pickup) are moved to a folder of the test, and the remoting port to a free one.
    public class ReportingServiceTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "reportingservice-" + Guid.NewGuid().ToString("N"));
        private readonly string _queue, _recovery, _pickup, _database;
        private Process _host;

        public ReportingServiceTests()
        {
            _queue = Path.Combine(_dir, "MiddleQueue", "landetroreportq1");
            _recovery = Path.Combine(_dir, "MiddleQueue", "landetroreportqrecovery");
            _pickup = Path.Combine(_dir, "Mail", "Pickup");
            // The Jet database path; tests may pre-create this file to simulate a mismatched
            // schema or an oversized database.
            _database = Path.Combine(_dir, "reports.mdb");
            Directory.CreateDirectory(_queue);
            Directory.CreateDirectory(_recovery);
            // the installation's registry entry of the product name (found through registrykey.ini in the current folder)
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LANDETRO\ZalriNia\StandardSchema\CSEC\ProductName"))
                key.SetValue("Short", "LANDETRO ZalriNia");
        }

        /// <summary>
        /// Copies the exe and rewrites both configs: 8085 becomes a free port, and "Templates"
        /// becomes the absolute templates path in bin, since the host runs with _dir as its working
        /// folder. The data files are copied so the host finds them in that folder.
        /// </summary>
        private void StartHost()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();

            File.Copy(Path.Combine(bin, "ML.Svc.exe"), Path.Combine(_dir, "ML.Svc.exe"));
            File.WriteAllText(Path.Combine(_dir, "ML.Svc.exe.config"), File.ReadAllText(Path.Combine(bin, "ML.Svc.exe.config"))
                .Replace("8085", port).Replace("\"Templates\"", "\"" + Path.Combine(bin, "Templates") + "\""));
            File.WriteAllText(Path.Combine(_dir, "ReportingActivity.config"), File.ReadAllText(Path.Combine(bin, "ReportingActivity.config"))
                .Replace("8085", port).Replace("\"Templates\"", "\"" + Path.Combine(bin, "Templates") + "\""));
            foreach (var file in new[] { "SuiteConfiguration.xml", "registrykey.ini", "ProductSettings.xml" })
                File.Copy(Path.Combine(bin, file), Path.Combine(_dir, file));

            // The host is launched with the current process's executable and "ML.Svc.exe" as its
            // argument, with MONO_PATH set to bin. Standard input is redirected so Dispose can
            // close it.
            var start = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "ML.Svc.exe")
            {
                WorkingDirectory = _dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            start.EnvironmentVariables["MONO_PATH"] = bin;
            _host = Process.Start(start);
        }

        /// <summary>
        /// Closes the host's standard input, waits up to 30 s for it to exit, and kills it
        /// otherwise before deleting the folder.
        /// </summary>
        public void Dispose()
        {
            if (_host != null)
            {
                _host.StandardInput.Close();
                if (!_host.WaitForExit(30000))
                    _host.Kill();
            }
            Directory.Delete(_dir, true);
        }

        // A message file as the scanner puts it in the queue, written at the given time (the queue is read oldest first).
        private static void Put(string queue, string name, Guid id, int minute, params object[] properties)
        {
            var message = new XElement("message",
                Property(ItemSchema.PROPID_ItemUniqueEmailId, id.ToString("B")),
                Property(ItemSchema.PROPID_ItemMessageId, "<" + name + "@example.com>"),
                Property(ItemSchema.PROPID_ItemSubject, "Subject " + name),
                Property(ItemSchema.PROPID_ItemSize, 2048u),
                Property(ItemSchema.PROPID_ItemSenderEmailAddress, "Alice@Example.com"),
                Property(ItemSchema.PROPID_ItemScanDateTime, new DateTime(2024, 5, 1, 10, minute, 0)),
                Property(ItemSchema.PROPID_ItemScanDirection, 1u),
                Property(ItemSchema.PROPID_ItemAddrTo, "smtp:bob@localhost;smtp:alice@example.com;"),
                properties);
            // Saving to a .tmp name and then moving the file keeps a half-written .msg from
            // appearing in the queue.
            string file = Path.Combine(queue, name + ".msg");
            message.Save(file + ".tmp");
            File.Move(file + ".tmp", file);
            // The file's age is set from minute: minute 1 is 59 minutes old and minute 2 is 58, so
            // lower minutes are read first.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(minute - 60));
        }

        private static XElement Property(string name, object value)
        {
            // The type attribute is the value's TypeCode name, for example UInt32 for 2048u.
            // DateTime values use the sortable "s" format, such as 2024-05-01T10:01:00.
            return new XElement("property", new XAttribute("name", name), new XAttribute("type", Type.GetTypeCode(value.GetType())),
                value is DateTime ? ((DateTime)value).ToString("s") : value.ToString());
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls for up to 300 × 100 ms, which is 30 s, then asserts the condition once more so
            // a timeout fails the test.
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        private static string[] Files(string folder, string pattern = "*")
        {
            // Returns an empty list for a missing folder, such as pickup before any mail has been
            // written.
            return Directory.Exists(folder) ? Directory.GetFiles(folder, pattern) : new string[0];
        }

        /// <summary>
        /// Reads at most ten entries, deletes them if asked, and sorts them by subject so tests can
        /// index them deterministically, with "Subject m1" before "Subject m2".
        /// </summary>
        private ReportEntryWrapper[] ReadAll(bool delete = false)
        {
            using (var reader = new ReportReader())
            {
                reader.Setup(c => c.UseBackendFactory(ReportingDataAccessLayerFactory.UsingJet(_database)));
                var entries = reader.GetFirstReportEntries(10);
                if (delete)
                    reader.DeleteTransferredReportEntries(entries);
                return entries.OrderBy(e => e.ReportEntry.Subject).ToArray();
            }
        }

        [Fact]
        public void QueuedMessages_AreWrittenToTheJetDatabase_RecoveryFirst_AndAReaderReturnsAndDeletesThem()
        {
            // m1 sits in the recovery folder before the host starts, and m2 is queued only after
            // the host has started.
            Put(_recovery, "m1", Guid.NewGuid(), 1, Property(ItemSchema.PROPID_ReportingBlockReason, "Sender in blocklist"),
                Property(ItemSchema.PROPID_ReportingPluginId, (int)ReportingAntispamPluginId.PersonalBlocklist));
            StartHost();
            Put(_queue, "m2", Guid.NewGuid(), 2, Property(ItemSchema.PROPID_ItemThreatReport,
                "<ThreatReport><threat><threatpluginid>3</threatpluginid><threatdetail>EICAR test file</threatdetail></threat></ThreatReport>"));
            WaitFor(() => Files(_queue).Length + Files(_recovery).Length == 0 && ReadAll().Length == 2);

            var read = ReadAll(delete: true);
            var spam = read[0].ReportEntry;
            Assert.Equal("Subject m1", spam.Subject);
            Assert.Equal(MessageDirection.Outbound, spam.Direction);
            // The sender is stored lower-cased, and the recipients come from the "smtp:"-prefixed
            // To list.
            Assert.Equal(new ReportingEmailAddress("alice@example.com", false), spam.Sender);
            Assert.Equal(new[] { new ReportingEmailAddress("alice@example.com", false), new ReportingEmailAddress("bob@localhost", true) },
                spam.Recipients.OrderBy(r => r.Address));
            var blocked = Assert.IsType<SpamThreatInfo>(Assert.Single(spam.Threats));
            Assert.Equal(ReportingAntispamPluginId.PersonalBlocklist, blocked.PluginId);
            // The block reason is also stored lower-cased.
            Assert.Equal("sender in blocklist", blocked.BlockReason);
            var malware = Assert.IsType<MalwareThreatInfo>(Assert.Single(read[1].ReportEntry.Threats));
            Assert.Equal(3, malware.NativePluginId);
            Assert.Equal("eicar test file", malware.BlockReason);
            Assert.True(malware.IsTopThreat);

            // Entries deleted by the previous read are gone.
            Assert.Empty(ReadAll());
        }

        [Fact]
        public void MessageWithoutSender_IsWrittenWithEachToAndCcRecipient()
        {
            StartHost();
            // With an empty sender, every To and Cc address is still stored as a recipient.
            Put(_queue, "m1", Guid.NewGuid(), 1, Property(ItemSchema.PROPID_ItemSenderEmailAddress, ""),
                Property(ItemSchema.PROPID_ItemAddrTo, "smtp:bob@localhost"), Property(ItemSchema.PROPID_ItemAddrCc, "smtp:carol@example.com"));
            WaitFor(() => Files(_queue).Length == 0 && ReadAll().Length == 1);

            Assert.Equal(new[] { "bob@localhost", "carol@example.com" }, ReadAll()[0].ReportEntry.Recipients.Select(r => r.Address).OrderBy(a => a));
        }

        [Fact]
        public void FailedInsert_GoesToTheRecoveryQueueWithItsTryCount_UntilTheLimitIsReached()
        {
            // All three messages share one email id, so only m1 can be inserted and the later two
            // fail.
            var id = Guid.NewGuid();
            Put(_queue, "m1", id, 1);
            // the same email again: writing it again fails (its recipients are already stored)
            Put(_queue, "m2", id, 2, Property(ItemSchema.PROPID_ReportingFailedQueueTries, 2));
            Put(_queue, "m3", id, 3);
            StartHost();
            // m2 already carries a try count of 2 and does not reappear in the recovery folder. m3
            // is moved there with reason FAIL_UNEXPECTED and a try count of 0.
            WaitFor(() => Files(_queue).Length == 0 && Files(_recovery, "*.msg").Length == 1);

            var retried = XElement.Load(Assert.Single(Files(_recovery)));
            Assert.Equal("m3", Path.GetFileNameWithoutExtension(Files(_recovery)[0]));
            Assert.Equal("FAIL_UNEXPECTED", (string)retried.Attribute("reason"));
            Assert.Equal("0", retried.Elements("property").Single(p => (string)p.Attribute("name") == ItemSchema.PROPID_ReportingFailedQueueTries).Value);
            Assert.Equal("Subject m1", Assert.Single(ReadAll()).ReportEntry.Subject);
        }

        [Fact]
        public void ReportingDatabaseWithAnotherSchema_IsNotWritten_AndTheAdministratorIsMailed()
        {
            // An empty file in place of the database makes every write fail, so the message goes
            // to recovery and the administrator is mailed.
            File.WriteAllBytes(_database, new byte[0]);
            Put(_queue, "m1", Guid.NewGuid(), 1);
            StartHost();
            WaitFor(() => Files(_recovery, "*.msg").Length == 1);

            string mail = File.ReadAllText(Assert.Single(Files(_pickup, "*.eml")));
            Assert.Contains("X-Receiver: administrator@localhost", mail);
            Assert.Contains("Subject: LANDETRO ZalriNia: reporting is not working", mail);
        }

        [Fact]
        public void JetDatabaseOver1Point7Gb_IsMovedAside_ANewOneIsStarted_AndTheAdministratorIsMailed()
        {
            // Setting the length to 1800 MB makes a file larger than the 1.7 GB in the test's name
            // without writing any data.
            using (var file = File.Create(_database))
                file.SetLength(1800L * 1024 * 1024);
            Put(_queue, "m1", Guid.NewGuid(), 1);
            StartHost();
            WaitFor(() => Files(_queue).Length == 0 && Files(_pickup, "*.eml").Length == 1);

            // The old file is kept at its full size under a name ending "_reports.mdb", a new
            // database receives m1, and the mail names the old file.
            string old = Assert.Single(Files(_dir, "*_reports.mdb"));
            Assert.Equal(1800L * 1024 * 1024, new FileInfo(old).Length);
            Assert.Equal("Subject m1", Assert.Single(ReadAll()).ReportEntry.Subject);
            string mail = File.ReadAllText(Files(_pickup, "*.eml")[0]);
            Assert.Contains("X-Receiver: administrator@localhost", mail);
            Assert.Contains("Subject: LANDETRO ZalriNia: a new reporting database was started", mail);
            Assert.Contains(old, mail);
        }

        /// <summary>
        /// Writes one entry with a fresh id straight to the given Firebird database through
        /// ReportWriter.
        /// </summary>
        private static void WriteToFirebird(string database)
        {
            var writer = new ReportWriter();
            writer.Setup(c => c.UseBackendFactory(ReportingDataAccessLayerFactory.UsingFirebird(database)));
            var id = Guid.NewGuid();
            writer.Write(new ReportEntry { Id = id, Subject = "Firebird", MessageId = "<" + id + "@example.com>", ScanDateTime = DateTime.Now,
                Sender = new ReportingEmailAddress("alice@example.com", false) });
        }

        [Fact]
        public void FirebirdDatabaseOver7Gb_IsStillWritten_AndTheAdministratorIsMailedThroughTheHostsNotificationServices()
        {
            StartHost();
            // the test reaches the host's services as the reporting plugin does (its shipped config); embedded Firebird loads
            // libfbembed.so, which Debian's libfbclient.so.2 is, and the product's name is found through registrykey.ini, in
            // the current folder
            RemotingConfiguration.Configure(Path.Combine(_dir, "ReportingActivity.config"), false);
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // Takes the first subfolder of /usr/lib that contains libfbclient.so.2 and links it
            // into bin as libfbembed.so.
            string client = Directory.GetDirectories("/usr/lib").Select(d => Path.Combine(d, "libfbclient.so.2")).First(File.Exists);
            Process.Start("ln", "-sf " + client + " " + Path.Combine(bin, "libfbembed.so")).WaitForExit();
            Environment.CurrentDirectory = bin;

            string database = Path.Combine(_dir, "reports.fdb");
            WriteToFirebird(database);
            // A write to a small database sends no mail.
            Assert.Empty(Files(_pickup));
            // Growing the file to 7200 MB pushes it past 7 GB, so the next write must still
            // succeed and also mail the administrator with the database path.
            using (var file = File.OpenWrite(database))
                file.SetLength(7200L * 1024 * 1024);
            WriteToFirebird(database);

            string mail = File.ReadAllText(Assert.Single(Files(_pickup, "*.eml")));
            Assert.Contains("X-Receiver: administrator@localhost", mail);
            Assert.Contains("Subject: LANDETRO ZalriNia: the reporting database is over 7 GB", mail);
            Assert.Contains(database, mail);
        }
    }
}
