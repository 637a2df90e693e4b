// Stands in for NHibernate.JetDriver's transaction: a transaction of the SQLite connection underneath.
using System.Data;
using System.Data.Common;

namespace NHibernate.JetDriver
{
    public class JetDbTransaction : DbTransaction
    {
        private readonly JetDbConnection _connection;
        private readonly DbTransaction _transaction;

        internal JetDbTransaction(JetDbConnection connection, DbTransaction transaction)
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
