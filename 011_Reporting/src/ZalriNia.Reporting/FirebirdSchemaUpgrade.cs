/*
 * Upgrades the schema of a Firebird reporting database by running SQL statements directly, each
 * one logged before it executes. DropAllConstraintsAndIndexes deletes rows from the Firebird
 * system tables that hold constraints and indexes for tables named with the meces_ prefix.
 * UpgradeToVer5 adds a server table and sequence and adds a server id column to meces_processed.
 * It then registers the current host and stamps every existing processed row with that host's id.
 * Each method opens its own connection and reuses one command object for its statements.
 */
using System;
using FirebirdSql.Data.FirebirdClient;
using ZalriNia.Logger;

namespace ZalriNia.Reporting
{
    /// <summary>
    /// Handles Firebird schema upgrades
    /// </summary>
    public class FirebirdSchemaUpgrade
    {
        private static ILoggerEx _log = ZalriNia.Logger.LogManager.GetLogger("ReportWriter");

        /// <summary>
        /// Drops all table constraints and indexes
        /// </summary>
        /// <param name="connectionString"></param>
        public static void DropAllConstraintsAndIndexes(string connectionString)
        {
            using (FbConnection fbConnection = new FbConnection(connectionString))
            {
                fbConnection.Open();
                using (FbCommand cmd = new FbCommand())
                {
                    cmd.Connection = fbConnection;
                    // A timeout of zero lets long-running system-table deletes run without a time
                    // limit.
                    cmd.CommandTimeout = 0;

                    // Foreign keys are removed first because they refer to the primary key and
                    // unique constraints deleted next.
                    cmd.CommandText = "DELETE FROM RDB$RELATION_CONSTRAINTS WHERE (RDB$RELATION_NAME LIKE 'meces_%' OR RDB$RELATION_NAME = 'landetro_dle_db_version') AND RDB$CONSTRAINT_TYPE = 'FOREIGN KEY'";
                    _log.Info("SQL - [{0}]", cmd.CommandText);
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "DELETE FROM RDB$RELATION_CONSTRAINTS WHERE (RDB$RELATION_NAME LIKE 'meces_%' OR RDB$RELATION_NAME = 'landetro_dle_db_version') AND RDB$CONSTRAINT_TYPE = 'PRIMARY KEY'";
                    _log.Info("SQL - [{0}]", cmd.CommandText);
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "DELETE FROM RDB$RELATION_CONSTRAINTS WHERE (RDB$RELATION_NAME LIKE 'meces_%' OR RDB$RELATION_NAME = 'landetro_dle_db_version') AND RDB$CONSTRAINT_TYPE = 'UNIQUE'";
                    _log.Info("SQL - [{0}]", cmd.CommandText);
                    cmd.ExecuteNonQuery();

                    // Unlike the constraint deletes, this one covers only meces_ tables and not
                    // the version table.
                    cmd.CommandText = "DELETE FROM RDB$INDICES WHERE RDB$RELATION_NAME LIKE 'meces_%'";
                    _log.Info("SQL - [{0}]", cmd.CommandText);
                    cmd.ExecuteNonQuery();
                }
                fbConnection.Close();
            }
        }

        /// <summary>
        /// dbVersion is passed by reference so the caller sees the new version once the upgrade
        /// finishes.
        /// </summary>
        public void UpgradeToVer5(ref int dbVersion, string connStr)
        {
            _log.Info(">> UpgradeToVer5");

            using (FbConnection fbConnection = new FbConnection(connStr))
            {
                fbConnection.Open();
                using (FbCommand cmd = new FbCommand())
                {
                    cmd.CommandTimeout = 0;
                    cmd.Connection = fbConnection;

                    cmd.CommandText = "CREATE TABLE \"meces_servers\" (\"id\" INTEGER NOT NULL, \"servername\" VARCHAR(255) CHARACTER SET UNICODE_FSS)";
                    _log.Info("SQL - [{0}]", cmd.CommandText);
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "CREATE SEQUENCE \"seq_serverid\"";
                    _log.Info("SQL - [{0}]", cmd.CommandText);
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "ALTER SEQUENCE \"seq_serverid\" RESTART WITH 0";
                    _log.Info("SQL - [{0}]", cmd.CommandText);
                    cmd.ExecuteNonQuery();

                    // The column is added without NOT NULL, so existing rows stay valid until the
                    // UPDATE below fills them.
                    cmd.CommandText = "ALTER TABLE \"meces_processed\" ADD \"serverid\" INTEGER";
                    _log.Info("SQL - [{0}]", cmd.CommandText);
                    cmd.ExecuteNonQuery();

                    // Init meces_servers table
                    cmd.CommandText = "INSERT INTO \"meces_servers\" (\"id\", \"servername\") VALUES (@hashid, @machinename)";

                    // The host name is lower-cased so the hash and the stored name match whatever
                    // case the system reports, and the SELECT below looks up the same string.
                    string machineName = System.Net.Dns.GetHostName();
                    machineName = machineName.ToLowerInvariant();

                    // The id is computed from the name rather than drawn from the sequence.
                    cmd.Parameters.Add(new FbParameter("@hashid", StringExt.GetHashCode32(machineName)));
                    cmd.Parameters.Add(new FbParameter("@machinename", machineName));

                    _log.Info("SQL - [{0}]", cmd.CommandText);
                    cmd.ExecuteNonQuery();

                    // Parameters are cleared so the next statement carries only its own.
                    cmd.Parameters.Clear();

                    // Set table meces_processed serverid
                    cmd.CommandText = "SELECT \"id\" FROM \"meces_servers\" WHERE \"servername\" = @machinename";
                    cmd.Parameters.Add(new FbParameter("@machinename", machineName));
                    _log.Info("SQL - [{0}]", cmd.CommandText);
                    // The id is read back from the row that was just inserted for this host.
                    int serverId = Convert.ToInt32(cmd.ExecuteScalar());
                    cmd.Parameters.Clear();

                    // With no WHERE clause, every existing processed row is assigned to the
                    // current server.
                    cmd.CommandText = "UPDATE \"meces_processed\" SET \"serverid\" = @serverid";
                    cmd.Parameters.Add(new FbParameter("@serverid", serverId));
                    _log.Info("SQL - [{0}]", cmd.CommandText);
                    cmd.ExecuteNonQuery();
                }
                fbConnection.Close();
            }

            // This is reached only if every statement succeeded, so an exception leaves the
            // caller's version unchanged.
            dbVersion = 5;

            _log.Info("<< UpgradeToVer5");
        }
    }
}
