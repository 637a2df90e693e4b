// Stands in for NHibernate.JetDriver's transaction: a transaction of the SQLite connection underneath.
using System.Data.Common;

namespace NHibernate.JetDriver
{
    public class JetDbTransaction : SqliteFiles.FileTransaction
    {
        internal JetDbTransaction(JetDbConnection connection, DbTransaction transaction)
            : base(connection, transaction)
        {
        }
    }
}
