// Stands in for SQL Server Compact's command: runs its SQL on the SQLite connection underneath, rewriting what SQLite reads otherwise.
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : DbCommand
    {
        private static readonly Regex Identity = new Regex(@"@@IDENTITY", RegexOptions.IgnoreCase);
        private static readonly Regex Top = new Regex(@"^(\s*select\s+(?:distinct\s+)?)top\s*(?:\(\s*([^)\s]+)\s*\)|(\d+))\s*", RegexOptions.IgnoreCase);
        private static readonly Regex ConcatBefore = new Regex(@"('(?:[^']|'')*')\s*\+");
        private static readonly Regex ConcatAfter = new Regex(@"\+\s*('(?:[^']|'')*')");
        private static readonly Regex IdentityColumn = new Regex(@"\b(?:int|bigint)\s+IDENTITY\s*(?:\(\s*\d+\s*,\s*\d+\s*\))?((?:\s+NOT\s+NULL)?)(?:\s+PRIMARY\s+KEY)?", RegexOptions.IgnoreCase);

        private readonly SqliteCommand _command = new SqliteCommand();
        private readonly SqlCeParameterCollection _parameters = new SqlCeParameterCollection();
        private SqlCeConnection _connection;
        private SqlCeTransaction _transaction;
        private string _commandText;

        public SqlCeCommand()
        {
        }

        public SqlCeCommand(string commandText, SqlCeConnection connection)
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

        // SQLite numbers rows through an INTEGER PRIMARY KEY and reads @@IDENTITY, TOP (n) and '…' + '…' otherwise.
        private static string Translate(string sql)
        {
            sql = IdentityColumn.Replace(sql, "INTEGER PRIMARY KEY AUTOINCREMENT$1");
            sql = Identity.Replace(sql, "last_insert_rowid()");
            // Only a + next to a quoted literal becomes ||. A + between two columns stays an
            // addition, which SQLite does as numbers even on text, whereas SQL Server Compact
            // joins two strings.
            sql = ConcatAfter.Replace(ConcatBefore.Replace(sql, "$1 ||"), "|| $1");
            var top = Top.Match(sql);
            if (top.Success)
                sql = top.Groups[1].Value + sql.Substring(top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + (top.Groups[2].Success ? top.Groups[2].Value : top.Groups[3].Value);
            return sql;
        }

        public override int CommandTimeout { get; set; }

        public override CommandType CommandType { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        public override bool DesignTimeVisible { get; set; }

        public new SqlCeConnection Connection
        {
            get { return _connection; }
            set { _connection = value; }
        }

        public new SqlCeParameterCollection Parameters
        {
            get { return _parameters; }
        }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
            set { _connection = (SqlCeConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return _parameters; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return _transaction; }
            set { _transaction = (SqlCeTransaction)value; }
        }

        public override void Cancel()
        {
            _command.Cancel();
        }

        /// <summary>
        /// This does nothing here, whereas SQL Server Compact prepares the command on the data
        /// source for the calls that follow.
        /// </summary>
        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return new SqlCeParameter();
        }

        private SqliteCommand Prepared()
        {
            _command.Connection = _connection == null ? null : _connection.Connection;
            _command.Transaction = _transaction == null ? null : (SqliteTransaction)_transaction.Transaction;
            _command.Parameters.Clear();
            foreach (SqlCeParameter parameter in _parameters)
                _command.Parameters.Add(parameter.ToSqlite());
            return _command;
        }

        public override int ExecuteNonQuery()
        {
            try
            {
                return Prepared().ExecuteNonQuery();
            }
            catch (SqliteException ex)
            {
                throw SqlCeException.From(ex);
            }
        }

        /// <summary>A count or other computed integer comes back as an Int32, as the engine gives it.</summary>
        public override object ExecuteScalar()
        {
            using (var reader = ExecuteDbDataReader(CommandBehavior.Default))
            {
                if (!reader.Read())
                    return null;
                object value = reader.GetValue(0);
                if (value is long && string.IsNullOrEmpty(reader.GetDataTypeName(0)) && (long)value >= int.MinValue && (long)value <= int.MaxValue)
                    return (int)(long)value;
                return value;
            }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            try
            {
                return Prepared().ExecuteReader(behavior);
            }
            catch (SqliteException ex)
            {
                throw SqlCeException.From(ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _command.Dispose();
            base.Dispose(disposing);
        }
    }
}
