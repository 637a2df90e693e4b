/*
 * Runs the report writer and reader against a real embedded Firebird file, and checks schema
 * validation with Firebird, Jet and a hand-built SQL Server column listing. The static constructor
 * links the system Firebird client library under the name the embedded connection loads, and makes
 * the bin folder current. Each test gets its own temp folder. Writer and ReadAll build a
 * ReportWriter or ReportReader on the given backend factory; the reader returns at most ten
 * entries ordered by subject and can delete them.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;
using Xunit;

namespace ZalriNia.Reporting.Tests
{
    public class ReportingTests
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "reporting-" + Guid.NewGuid().ToString("N"));

        static ReportingTests()
        {
            // Embedded Firebird: the product's connection string loads libfbembed.so, which Debian's libfbclient.so.2 is;
            // the runtime finds it in the current folder.
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // Takes the first folder under /usr/lib that holds the client library; First throws
            // when none does, which fails every test in the class.
            string client = Directory.GetDirectories("/usr/lib").Select(d => Path.Combine(d, "libfbclient.so.2")).First(File.Exists);
            // ln -sf replaces a link left by an earlier run.
            Process.Start("ln", "-sf " + client + " " + Path.Combine(bin, "libfbembed.so")).WaitForExit();
            Environment.CurrentDirectory = bin;
        }

        public ReportingTests()
        {
            Directory.CreateDirectory(_dir);
        }

        /// <summary>
        /// A recipient counts as local when its address ends with the localhost domain; size, scan
        /// time and direction are fixed so reads can be compared.
        /// </summary>
        private static ReportEntry Entry(Guid id, string sender, params string[] recipients)
        {
            var entry = new ReportEntry
            {
                Id = id, Subject = "Quarterly figures", MessageId = "<" + id + "@example.com>", Direction = MessageDirection.Inbound,
                Size = 2048, ScanDateTime = new DateTime(2024, 5, 1, 10, 30, 0), Sender = new ReportingEmailAddress(sender, false)
            };
            foreach (var recipient in recipients)
                entry.Recipients.Add(new ReportingEmailAddress(recipient, recipient.EndsWith("@localhost")));
            return entry;
        }

        private static ReportWriter Writer(IReportingDataAccessLayerFactory factory)
        {
            var writer = new ReportWriter();
            writer.Setup(c => c.UseBackendFactory(factory));
            return writer;
        }

        private static ReportEntryWrapper[] ReadAll(IReportingDataAccessLayerFactory factory, bool delete = false)
        {
            using (var reader = new ReportReader())
            {
                reader.Setup(c => c.UseBackendFactory(factory));
                // Reads at most ten entries, then deletes exactly those when asked.
                var entries = reader.GetFirstReportEntries(10);
                if (delete)
                    reader.DeleteTransferredReportEntries(entries);
                // Ordering by subject keeps indexes stable, e.g. "Quarterly figures" before "Re:
                // Quarterly figures".
                return entries.OrderBy(e => e.ReportEntry.Subject).ToArray();
            }
        }

        [Fact]
        public void Firebird_CreatesTheDatabase_WritesAnEntry_ReaderReturnsAndDeletesIt()
        {
            string file = Path.Combine(_dir, "reports.fdb");
            // A mixed-case sender and a recipient that differs from it only by case and a leading
            // space come back as one lowercase address, so two recipients are read.
            var entry = Entry(Guid.NewGuid(), "Alice@Example.com", "bob@localhost", " alice@example.com");
            entry.Threats.Add(new SpamThreatInfo { BlockReason = "Sender in blocklist", IsTopThreat = true, PluginId = ReportingAntispamPluginId.PersonalBlocklist });
            entry.Threats.Add(new MalwareThreatInfo { BlockReason = "EICAR test file", IsTopThreat = true, NativePluginId = 3 });
            Writer(ReportingDataAccessLayerFactory.UsingFirebird(file)).Write(entry);

            var read = Assert.Single(ReadAll(ReportingDataAccessLayerFactory.UsingFirebird(file), delete: true)).ReportEntry;
            Assert.Equal(entry.Id, read.Id);
            Assert.Equal("Quarterly figures", read.Subject);
            Assert.Equal(MessageDirection.Inbound, read.Direction);
            Assert.Equal(new DateTime(2024, 5, 1, 10, 30, 0), read.ScanDateTime);
            // The server name is stored as the lowercase host name, and block reasons are stored
            // lowercased as well.
            Assert.Equal(System.Net.Dns.GetHostName().ToLowerInvariant(), read.ServerName);
            Assert.Equal(new ReportingEmailAddress("alice@example.com", false), read.Sender);
            Assert.Equal(new[] { "alice@example.com", "bob@localhost" }, read.Recipients.Select(r => r.Address).OrderBy(a => a));
            Assert.Equal("sender in blocklist", read.Threats.OfType<SpamThreatInfo>().Single(t => t.PluginId == ReportingAntispamPluginId.PersonalBlocklist).BlockReason);
            Assert.True(read.Threats.OfType<MalwareThreatInfo>().Single(t => t.NativePluginId == 3).IsTopThreat);

            // The first read deleted the entry, so a second read finds none.
            Assert.Empty(ReadAll(ReportingDataAccessLayerFactory.UsingFirebird(file)));
        }

        [Fact]
        public void Firebird_DuplicateEntryIsRetriedThenSkipped_AndABatchFallsBackToSingleEntries()
        {
            var factory = ReportingDataAccessLayerFactory.UsingFirebird(Path.Combine(_dir, "reports.fdb"));
            var writer = Writer(factory);
            var id = Guid.NewGuid();
            writer.Write(Entry(id, "alice@example.com", "bob@localhost"));

            // the same email again: its recipient row is a duplicate key
            writer.Write(Entry(id, "alice@example.com", "bob@localhost"));
            var other = Entry(Guid.NewGuid(), "carol@example.com", "bob@localhost");
            other.Subject = "Re: Quarterly figures";
            writer.Write(new[] { Entry(id, "alice@example.com", "bob@localhost"), other });

            var read = ReadAll(factory);
            Assert.Equal(new[] { id, other.Id }, read.Select(e => e.ReportEntry.Id));
            // The first entry keeps exactly two users, its sender and recipient, despite the three
            // writes.
            Assert.Equal(2, read[0].EmailUsers.Count);
            Assert.Equal("carol@example.com", read[1].ReportEntry.Sender.Address);
        }

        [Fact]
        public void SchemaChecks_RejectADatabaseThatDiffersFromVersion5()
        {
            // Firebird: a column too many
            string file = Path.Combine(_dir, "reports.fdb");
            // Constructing the writer creates the database; a schema mismatch makes construction
            // throw.
            Writer(ReportingDataAccessLayerFactory.UsingFirebird(file));
            // Pooling is off so closing really releases the file before the next writer opens it.
            using (var connection = new FbConnection(new FbConnectionStringBuilder { Database = file, UserID = "SYSDBA", Password = "masterkey", ServerType = FbServerType.Embedded, Pooling = false }.ToString()))
            {
                connection.Open();
                new FbCommand("ALTER TABLE \"meces_users\" ADD \"extra\" INTEGER", connection).ExecuteNonQuery();
            }
            Assert.Throws<ReportingSchemaDoesNotMatchException>(() => Writer(ReportingDataAccessLayerFactory.UsingFirebird(file)));

            // Jet: the version 4 table of processed emails (no server id)
            string mdb = Path.Combine(_dir, "reports.mdb");
            Writer(ReportingDataAccessLayerFactory.UsingJet(mdb));
            using (var connection = new NHibernate.JetDriver.JetDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + mdb))
            {
                connection.Open();
                new NHibernate.JetDriver.JetDbCommand("DROP INDEX fk_processed_servers", connection).ExecuteNonQuery();
                new NHibernate.JetDriver.JetDbCommand("ALTER TABLE meces_processed DROP COLUMN serverid", connection).ExecuteNonQuery();
            }
            Assert.Throws<ReportingSchemaDoesNotMatchException>(() => Writer(ReportingDataAccessLayerFactory.UsingJet(mdb)));

            // MS SQL Server: the columns as SqlClient lists them
            var columns = new DataTable();
            foreach (var name in new[] { "TABLE_NAME", "COLUMN_NAME", "DATA_TYPE", "CHARACTER_MAXIMUM_LENGTH" })
                columns.Columns.Add(name);
            foreach (var line in new[] {
                "landetro_dle_db_version id nvarchar 255", "landetro_dle_db_version version int",
                "meces_blockreasons id int", "meces_blockreasons blockreason nvarchar 255",
                "meces_emailusers emailid nvarchar 40", "meces_emailusers userid int", "meces_emailusers type int",
                "meces_malware uniqueguid nvarchar 40", "meces_malware pluginid int", "meces_malware blockreasonid int", "meces_malware topthreat bit",
                "meces_processed uniqueguid nvarchar 40", "meces_processed datetime datetime", "meces_processed subject nvarchar 255",
                "meces_processed messageid nvarchar 255", "meces_processed direction int", "meces_processed size int", "meces_processed serverid int",
                "meces_servers id int", "meces_servers servername nvarchar 255",
                "meces_spam uniqueguid nvarchar 40", "meces_spam pluginid int", "meces_spam blockreasonid int",
                "meces_users id int", "meces_users emailaddress nvarchar 255", "meces_users islocal bit" })
                columns.Rows.Add(line.Split(' ').Concat(new string[] { null }).Take(4).ToArray());
            var checker = new MsSqlSchemaChecker();
            Assert.True(checker.CheckSchema(new DataView(columns)));
            // Distinct table names, for the check that every table exists.
            var tables = new DataView(columns).ToTable(true, "TABLE_NAME");
            Assert.True(checker.CheckForAllTables(tables));
            // A subject length of 200 instead of 255 fails; the length is put back so the next
            // check tests only the missing serverid column.
            columns.Select("TABLE_NAME = 'meces_processed' AND COLUMN_NAME = 'subject'")[0]["CHARACTER_MAXIMUM_LENGTH"] = "200";
            Assert.False(checker.CheckSchema(new DataView(columns)));
            columns.Select("TABLE_NAME = 'meces_processed' AND COLUMN_NAME = 'subject'")[0]["CHARACTER_MAXIMUM_LENGTH"] = "255";
            columns.Select("TABLE_NAME = 'meces_processed' AND COLUMN_NAME = 'serverid'")[0].Delete();
            Assert.False(checker.CheckSchema(new DataView(columns)));
            // Removing the servers table makes the all-tables check fail.
            tables.Select("TABLE_NAME = 'meces_servers'")[0].Delete();
            Assert.False(checker.CheckForAllTables(tables));
        }
    }
}
