// Stands in for NHibernate.JetDriver's connection to a Jet (.mdb) database: the file is an SQLite database here.
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace NHibernate.JetDriver
{
    public class JetDbConnection : DbConnection
    {
        private readonly SqliteConnection _connection = new SqliteConnection();
        private string _connectionString;

        public JetDbConnection()
        {
        }

        public JetDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        internal SqliteConnection Connection
        {
            get { return _connection; }
        }

        /// <summary>An OLE DB connection string: Provider=Microsoft.Jet.OLEDB.4.0;Data Source=&lt;file&gt;.</summary>
        public override string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                _connectionString = value;
                // Jet opens only an existing database file.
                _connection.ConnectionString = new SqliteConnectionStringBuilder
                {
                    DataSource = SqliteFiles.WindowsPath.Find(new JetConnectionStringBuilder(value).DataSource),
                    FailIfMissing = true,
                    Enlist = false
                }.ToString();
            }
        }

        // Like Enlist=false above: the SQLite file keeps to its own transactions, whatever System.Transactions scope is about.
        public override void EnlistTransaction(System.Transactions.Transaction transaction)
        {
        }

        public override string Database
        {
            get { return string.Empty; }
        }

        public override string DataSource
        {
            get { return new JetConnectionStringBuilder(_connectionString).DataSource; }
        }

        public override string ServerVersion
        {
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
            _connection.Open();
        }

        public override void Close()
        {
            _connection.Close();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new JetDbTransaction(this, isolationLevel == IsolationLevel.Unspecified
                ? _connection.BeginTransaction()
                : _connection.BeginTransaction(isolationLevel));
        }

        protected override DbCommand CreateDbCommand()
        {
            return new JetDbCommand { Connection = this };
        }

        public override DataTable GetSchema(string collectionName)
        {
            return GetSchema(collectionName, null);
        }

        /// <summary>"Columns" as the Jet OLE DB provider gives it (OLE DB type codes); the other collections as SQLite gives them.</summary>
        public override DataTable GetSchema(string collectionName, string[] restrictionValues)
        {
            if (!string.Equals(collectionName, "Columns", StringComparison.OrdinalIgnoreCase))
                return restrictionValues == null ? _connection.GetSchema(collectionName) : _connection.GetSchema(collectionName, restrictionValues);

            // Only six of the OLE DB Columns rowset's columns are built, and restrictionValues is
            // ignored, so every column of every table comes back. The Jet provider also fills
            // columns such as TABLE_CATALOG and COLUMN_DEFAULT, and it filters by the restrictions
            // given.
            var columns = new DataTable("Columns");
            columns.Columns.Add("TABLE_NAME", typeof(string));
            columns.Columns.Add("COLUMN_NAME", typeof(string));
            columns.Columns.Add("ORDINAL_POSITION", typeof(long));
            columns.Columns.Add("IS_NULLABLE", typeof(bool));
            columns.Columns.Add("DATA_TYPE", typeof(int));
            columns.Columns.Add("CHARACTER_MAXIMUM_LENGTH", typeof(long));

            var tables = new DataTable();
            using (var cmd = new SqliteCommand("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'", _connection))
            using (var reader = cmd.ExecuteReader())
                tables.Load(reader);

            foreach (DataRow table in tables.Rows)
            {
                var tableName = (string)table["name"];
                using (var cmd = new SqliteCommand("PRAGMA table_info(\"" + tableName + "\")", _connection))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        int length;
                        var row = columns.NewRow();
                        row["TABLE_NAME"] = tableName;
                        row["COLUMN_NAME"] = reader["name"];
                        row["ORDINAL_POSITION"] = Convert.ToInt64(reader["cid"]) + 1;
                        row["IS_NULLABLE"] = Convert.ToInt64(reader["notnull"]) == 0;
                        row["DATA_TYPE"] = OleDbType(Convert.ToString(reader["type"]), out length);
                        if (length > 0)
                            row["CHARACTER_MAXIMUM_LENGTH"] = length;
                        columns.Rows.Add(row);
                    }
                }
            }

            return columns;
        }

        // The OLE DB type code (DBTYPE_*) Jet reports for a column's declared type, and a text column's length.
        private static int OleDbType(string declaredType, out int length)
        {
            length = 0;
            var type = declaredType.ToUpperInvariant();
            var open = type.IndexOf('(');
            if (open >= 0)
            {
                int.TryParse(type.Substring(open + 1).TrimEnd(')', ' '), out length);
                type = type.Substring(0, open).Trim();
            }

            switch (type)
            {
                case "INTEGER":
                case "INT":
                case "LONG":
                case "COUNTER":
                    return 3;   // DBTYPE_I4
                case "SMALLINT":
                case "SHORT":
                    return 2;   // DBTYPE_I2
                case "BIT":
                case "YESNO":
                    return 11;  // DBTYPE_BOOL
                case "DATETIME":
                case "DATE":
                    return 7;   // DBTYPE_DATE
                case "DOUBLE":
                case "FLOAT":
                    return 5;   // DBTYPE_R8
                // Any other declared type, such as CURRENCY, REAL or BYTE, reports 130 here,
                // whereas the Jet provider gives that type its own code.
                default:
                    return 130; // DBTYPE_WSTR: TEXT, MEMO and the rest
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _connection.Dispose();
            base.Dispose(disposing);
        }
    }
}
