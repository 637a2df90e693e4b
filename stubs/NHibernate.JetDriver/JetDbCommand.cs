// Stands in for NHibernate.JetDriver's command: runs Jet SQL on the SQLite connection underneath, rewriting what SQLite reads otherwise.
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace NHibernate.JetDriver
{
    public class JetDbCommand : DbCommand
    {
        private static readonly Regex Counter = new Regex(@"\bCOUNTER\b", RegexOptions.IgnoreCase);
        private static readonly Regex AddKey = new Regex(@"^\s*ALTER\s+TABLE\s+(\S+)\s+ADD\s+CONSTRAINT\s+(\S+)\s+(?:PRIMARY\s+KEY|UNIQUE)\s*(\(.*\))\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex AddForeignKey = new Regex(@"^\s*ALTER\s+TABLE\s+(\S+)\s+ADD\s+CONSTRAINT\s+(\S+)\s+FOREIGN\s+KEY\s*(\([^)]*\))\s*REFERENCES\s.*$", RegexOptions.IgnoreCase);

        private readonly SqliteCommand _command = new SqliteCommand();
        private JetDbConnection _connection;
        private JetDbTransaction _transaction;
        private string _commandText;

        public JetDbCommand()
        {
        }

        public JetDbCommand(string commandText, JetDbConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public override string CommandText
        {
            get { return _commandText; }
            set
            {
                _commandText = value;
                _command.CommandText = value == null ? null : Translate(value);
            }
        }

        // SQLite has no COUNTER type (an INTEGER PRIMARY KEY numbers its rows) and adds no constraint to an existing
        // table: a key becomes a unique index, a foreign key an index on its columns.
        private static string Translate(string sql)
        {
            var match = AddKey.Match(sql);
            // A primary key added this way becomes only a unique index, so SQLite accepts NULLs in
            // its columns, whereas Jet rejects NULL in a primary key.
            if (match.Success)
                return string.Format("CREATE UNIQUE INDEX {0} ON {1} {2}", match.Groups[2].Value, match.Groups[1].Value, match.Groups[3].Value);
            match = AddForeignKey.Match(sql);
            // The REFERENCES part is dropped, so SQLite checks nothing: a row whose key matches no
            // referenced row is stored here, whereas Jet refuses it.
            if (match.Success)
                return string.Format("CREATE INDEX {0} ON {1} {2}", match.Groups[2].Value, match.Groups[1].Value, match.Groups[3].Value);
            return Counter.Replace(sql, "INTEGER PRIMARY KEY AUTOINCREMENT");
        }

        public override int CommandTimeout
        {
            get { return _command.CommandTimeout; }
            set { _command.CommandTimeout = value; }
        }

        public override CommandType CommandType
        {
            get { return _command.CommandType; }
            set { _command.CommandType = value; }
        }

        public override bool DesignTimeVisible
        {
            get { return _command.DesignTimeVisible; }
            set { _command.DesignTimeVisible = value; }
        }

        public override UpdateRowSource UpdatedRowSource
        {
            get { return _command.UpdatedRowSource; }
            set { _command.UpdatedRowSource = value; }
        }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
            set
            {
                _connection = (JetDbConnection)value;
                _command.Connection = _connection == null ? null : _connection.Connection;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get { return _transaction; }
            set
            {
                _transaction = (JetDbTransaction)value;
                _command.Transaction = _transaction == null ? null : (SqliteTransaction)_transaction.Transaction;
            }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return _command.Parameters; }
        }

        protected override DbParameter CreateDbParameter()
        {
            return _command.CreateParameter();
        }

        public override void Cancel()
        {
            _command.Cancel();
        }

        public override void Prepare()
        {
            _command.Prepare();
        }

        public override int ExecuteNonQuery()
        {
            return _command.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            return _command.ExecuteScalar();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return _command.ExecuteReader(behavior);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _command.Dispose();
            base.Dispose(disposing);
        }
    }
}
