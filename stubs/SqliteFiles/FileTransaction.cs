// Shared by the SQL Server Compact and Jet stand-ins: the engine's transaction is a transaction of the SQLite connection
// underneath, belonging to the engine's connection that began it.
using System.Data;
using System.Data.Common;

namespace SqliteFiles
{
    public abstract class FileTransaction : DbTransaction
    {
        private readonly DbConnection _connection;
        private readonly DbTransaction _transaction;

        internal FileTransaction(DbConnection connection, DbTransaction transaction)
        {
            _connection = connection;
            _transaction = transaction;
        }

        internal DbTransaction Transaction
        {
            get { return _transaction; }
        }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
        }

        public override IsolationLevel IsolationLevel
        {
            get { return _transaction.IsolationLevel; }
        }

        public override void Commit()
        {
            _transaction.Commit();
        }

        public override void Rollback()
        {
            _transaction.Rollback();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _transaction.Dispose();
            base.Dispose(disposing);
        }
    }
}
