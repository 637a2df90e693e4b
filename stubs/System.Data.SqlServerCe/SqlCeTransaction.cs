// Stands in for SQL Server Compact's transaction: a transaction of the SQLite connection underneath.
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection _connection;
        private readonly DbTransaction _transaction;

        internal SqlCeTransaction(SqlCeConnection connection, DbTransaction transaction)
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
