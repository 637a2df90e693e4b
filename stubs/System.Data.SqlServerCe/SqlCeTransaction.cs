// Stands in for SQL Server Compact's transaction: a transaction of the SQLite connection underneath.
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeTransaction : SqliteFiles.FileTransaction
    {
        internal SqlCeTransaction(SqlCeConnection connection, DbTransaction transaction)
            : base(connection, transaction)
        {
        }
    }
}
