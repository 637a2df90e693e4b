// Stands in for SQL Server Compact's connection to an .sdf database: the file is an SQLite database here.
using System.Data.Common;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : DbConnection
    {
        private readonly SqliteConnection _connection = new SqliteConnection();
        private string _connectionString;
        private string _dataSource;

        public SqlCeConnection()
        {
        }

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        internal SqliteConnection Connection
        {
            get { return _connection; }
        }

        internal string FilePath { get; private set; }

        /// <summary>Data Source=&lt;file&gt;; the engine's other keys (Max Database Size, Max Buffer Size, with or without
        /// the SSCE: prefix) are accepted; Default Lock Timeout (ms) is how long a locked database is waited for.</summary>
        public override string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                _connectionString = value;
                var keys = new DbConnectionStringBuilder { ConnectionString = value };
                object dataSource, lockTimeout;
                _dataSource = keys.TryGetValue("Data Source", out dataSource) ? ((string)dataSource).Trim() : string.Empty;
                FilePath = SqliteFiles.WindowsPath.Find(_dataSource);
                var sqlite = new SqliteConnectionStringBuilder { DataSource = FilePath, FailIfMissing = true, Enlist = false };
                // The lock timeout is kept only in whole seconds and never below one: 2500 ms
                // waits 2 s, and any value under 2000 ms waits 1 s.
                if (keys.TryGetValue("SSCE:Default Lock Timeout", out lockTimeout) || keys.TryGetValue("Default Lock Timeout", out lockTimeout))
                    sqlite.DefaultTimeout = Math.Max(1, Convert.ToInt32(lockTimeout) / 1000);
                _connection.ConnectionString = sqlite.ToString();
            }
        }

        public override string Database
        {
            get { return string.Empty; }
        }

        public override string DataSource
        {
            get { return _dataSource; }
        }

        public override string ServerVersion
        {
            // The version reported is the SQLite library's, not a SQL Server Compact version.
            get { return _connection.ServerVersion; }
        }

        public override ConnectionState State
        {
            get { return _connection.State; }
        }

        public override void ChangeDatabase(string databaseName)
        {
            _connection.ChangeDatabase(databaseName);
        }

        public override void Open()
        {
            try
            {
                _connection.Open();
            }
            catch (SqliteException ex)
            {
                throw SqlCeException.From(ex);
            }
        }

        // Like Enlist=false above: the SQLite file keeps to its own transactions, whatever System.Transactions scope is about.
        public override void EnlistTransaction(System.Transactions.Transaction transaction)
        {
        }

        public override void Close()
        {
            _connection.Close();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new SqlCeTransaction(this, isolationLevel == IsolationLevel.Unspecified
                ? _connection.BeginTransaction()
                : _connection.BeginTransaction(isolationLevel));
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCeCommand { Connection = this };
        }

        public override DataTable GetSchema(string collectionName)
        {
            return _connection.GetSchema(collectionName);
        }

        public override DataTable GetSchema(string collectionName, string[] restrictionValues)
        {
            return _connection.GetSchema(collectionName, restrictionValues);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _connection.Dispose();
            base.Dispose(disposing);
        }
    }
}
