/*
 * Builds one fresh product installation under the test output folder, shared by every class in the
 * "Product" collection. It copies the settings file, takes the data folders from it, and creates
 * the SQL Server Compact and Jet databases from schema scripts. It then registers a .NET Remoting
 * TCP channel and the RemotingHelper service on a free loopback port. The settings must be copied
 * before ProductSettings.Load, because the loaded folders decide where each database goes. Query
 * and Transfers let tests read the databases directly to check what handlers wrote.
 */
using System;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Text.RegularExpressions;
using MEC.Configuration.Base;
using NHibernate.JetDriver;
using Xunit;

namespace ZalriNia.ControlLists.Tests
{
    // The product as installed: the shipped settings file, the databases made from the shipped schemas where its
    // folders point, the transfers database, and the settings service on a local port.
    public sealed class ProductFixture
    {
        /// <summary>
        /// Set from the loaded settings: the config folder, its Data subfolder for the
        /// control-lists databases, and the product folder's Data subfolder for avapicfg and
        /// userlist.
        /// </summary>
        public readonly string ConfigPath, ControlListsPath, AvapicfgPath;

        public ProductFixture()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // The product folder from an earlier run is removed so every run starts from new,
            // empty databases.
            if (Directory.Exists(Path.Combine(bin, "product")))
                Directory.Delete(Path.Combine(bin, "product"), true);
            Directory.CreateDirectory(Path.Combine(bin, "product"));
            File.Copy(Path.Combine(bin, "ProductSettings.xml"), ProductSettings.FilePath);
            ProductSettings settings = ProductSettings.Load();
            ConfigPath = ProductSettings.FullPath(settings.MEProductFolder);
            ControlListsPath = Path.Combine(ConfigPath, "Data");
            AvapicfgPath = Path.Combine(ProductSettings.FullPath(settings.ProductFolder), "Data");

            CreateSdf(Path.Combine(ControlListsPath, "ControlLists.sdf"), File.ReadAllText(Path.Combine(bin, "Data", "ControlLists.sdf.sql")));
            // Transfers holds one row per recorded change, read back by Transfers(); ModuleVersion
            // keeps a time per module.
            CreateSdf(Path.Combine(ControlListsPath, CHelper.MultiNodeDBName),
                "CREATE TABLE [Transfers] ([Id] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY, [SourceModule] int NOT NULL, [Action] int NOT NULL, " +
                "[Xml] ntext, [DateInputted] datetime NOT NULL, [DestNode] nvarchar(255), [PrevTimestamp] datetime NOT NULL);\n" +
                "CREATE TABLE [ModuleVersion] ([SourceModule] int NOT NULL, [LastUpdate] datetime NOT NULL);\n");
            CreateMdb(Path.Combine(ConfigPath, "config.mdb"), Path.Combine(bin, "Data", "config.mdb.sql"));
            CreateMdb(Path.Combine(AvapicfgPath, "avapicfg.mdb"), Path.Combine(bin, "Data", "avapicfg.mdb.sql"));
            CreateMdb(Path.Combine(AvapicfgPath, "userlist.mdb"), Path.Combine(bin, "Data", "userlist.mdb.sql"));

            // Binding to port 0 lets the system choose a free port; the listener is stopped at
            // once so the remoting channel can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            ChannelServices.RegisterChannel(new TcpChannel(port), false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemotingHelper), "RemotingHelper.rem", WellKnownObjectMode.Singleton);
            // Points the type at the service registered above on the same port, so the process
            // reaches its own service over TCP.
            RemotingConfiguration.RegisterWellKnownClientType(typeof(IRemotingHelper), "tcp://localhost:" + port + "/RemotingHelper.rem");
        }

        /// <summary>
        /// Runs a script one statement per command, splitting where a semicolon is followed by
        /// whitespace ending in a newline; a semicolon inside a line does not split. E.g. the
        /// Transfers script gives two statements and an empty tail that the filter drops.
        /// </summary>
        private static void Run(DbConnection conn, string sql)
        {
            conn.Open();
            foreach (string statement in Regex.Split(sql, @";\s*\n").Where(s => s.Trim().Length > 0))
            {
                using (DbCommand command = conn.CreateCommand())
                {
                    command.CommandText = statement;
                    command.ExecuteNonQuery();
                }
            }
            conn.Close();
        }

        private static void CreateSdf(string path, string sql)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string connStr = "Data Source=" + path;
            using (var engine = new SqlCeEngine(connStr))
                engine.CreateDatabase();
            using (var conn = new SqlCeConnection(connStr))
                Run(conn, sql);
        }

        private static void CreateMdb(string path, string schema)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Create(path).Dispose();
            using (var conn = new JetDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + path))
                Run(conn, File.ReadAllText(schema));
        }

        /// <summary>Runs SQL on avapicfg.mdb or config.mdb; a query gives its first column.</summary>
        public string[] Query(string db, string sql)
        {
            // "config" picks config.mdb in ConfigPath; any other name becomes that name plus .mdb
            // in AvapicfgPath, e.g. "userlist".
            string path = db == "config" ? Path.Combine(ConfigPath, "config.mdb") : Path.Combine(AvapicfgPath, db + ".mdb");
            using (var conn = new JetDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + path))
            using (DbCommand cmd = conn.CreateCommand())
            {
                conn.Open();
                cmd.CommandText = sql;
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    var values = new System.Collections.Generic.List<string>();
                    // A statement that returns no columns, such as an INSERT, has FieldCount 0, so
                    // the loop is skipped and an empty array returned.
                    while (reader.FieldCount > 0 && reader.Read())
                        values.Add(Convert.ToString(reader[0]));
                    return values.ToArray();
                }
            }
        }

        /// <summary>The transfer rows recorded so far: module, action and the XML.</summary>
        public Tuple<int, int, string>[] Transfers()
        {
            // Rows are ordered by the identity Id, so they come back in the order they were
            // written.
            using (var conn = new SqlCeConnection("Data Source=" + Path.Combine(ControlListsPath, CHelper.MultiNodeDBName)))
            using (var cmd = new SqlCeCommand("SELECT [SourceModule], [Action], [Xml] FROM [Transfers] ORDER BY [Id]", conn))
            {
                conn.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    var rows = new System.Collections.Generic.List<Tuple<int, int, string>>();
                    while (reader.Read())
                        rows.Add(Tuple.Create(Convert.ToInt32(reader[0]), Convert.ToInt32(reader[1]), (string)reader[2]));
                    return rows.ToArray();
                }
            }
        }
    }

    /// <summary>
    /// xUnit creates one ProductFixture for all classes marked [Collection("Product")] and runs
    /// their tests one after another, never in parallel.
    /// </summary>
    [CollectionDefinition("Product")]
    public class ProductCollection : ICollectionFixture<ProductFixture>
    {
    }
}
