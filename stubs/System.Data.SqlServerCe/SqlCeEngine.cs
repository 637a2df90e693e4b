// Stands in for SQL Server Compact's engine: creates, verifies and repairs an .sdf database (an SQLite file here).
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public enum RepairOption
    {
        RecoverCorruptedRows = 1
    }

    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string _connectionString;

        public SqlCeEngine(string connectionString)
        {
            _connectionString = connectionString;
        }

        public void CreateDatabase()
        {
            using (var connection = new SqlCeConnection(_connectionString))
            {
                if (IO.File.Exists(connection.FilePath))
                    throw new SqlCeException("The database file already exists.", SqlCeException.FileAlreadyExists);
                SqliteConnection.CreateFile(connection.FilePath);
            }
        }

        public bool Verify()
        {
            using (var connection = new SqlCeConnection(_connectionString))
            using (var command = new SqlCeCommand("PRAGMA integrity_check", connection))
            {
                connection.Open();
                // True only when SQLite's integrity check reports ok, unlike the engine's own
                // checksum verification.
                return "ok".Equals(command.ExecuteScalar());
            }
        }

        /// <summary>Rebuilds the database file: SQLite keeps what it can still read.</summary>
        public void Repair(string connectionString, RepairOption options)
        {
            // The options argument is not read, so every repair is the same VACUUM.
            using (var connection = new SqlCeConnection(connectionString ?? _connectionString))
            using (var command = new SqlCeCommand("VACUUM", connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
        }
    }
}
