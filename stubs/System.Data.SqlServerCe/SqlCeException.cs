// Stands in for SQL Server Compact's exception: SQLite's errors with the engine's native error numbers the code checks.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    [Serializable]
    public class SqlCeException : DbException
    {
        internal const int DuplicateValue = 25016;
        internal const int FileNotFound = 25046;
        internal const int FileAlreadyExists = 25114;

        internal SqlCeException(string message, int nativeError, Exception inner = null)
            : base(message, inner)
        {
            NativeError = nativeError;
        }

        public int NativeError { get; private set; }

        internal static SqlCeException From(SqliteException ex)
        {
            // Only UNIQUE constraint failures and files that cannot be opened get engine numbers
            // here; any other error keeps SQLite's own code, unlike SQL Server Compact, which
            // reports its own numbering.
            int nativeError = ex.ErrorCode == SQLiteErrorCode.Constraint && ex.Message.Contains("UNIQUE") ? DuplicateValue
                : ex.ErrorCode == SQLiteErrorCode.CantOpen ? FileNotFound
                : (int)ex.ErrorCode;
            return new SqlCeException(ex.Message, nativeError, ex);
        }
    }
}
