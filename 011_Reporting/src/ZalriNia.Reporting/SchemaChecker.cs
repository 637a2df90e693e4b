using System;
using System.Collections.Generic;
using ZalriNia.Logger;
using System.Data;
using System.IO;


namespace ZalriNia.Reporting
{
    /// <summary>
    /// Abstract class with methods intended to check database schema
    /// paths and version info.
    /// </summary>
    public abstract class SchemaChecker
    {
        #region Fields 
        /// <summary>
        /// Logger
        /// </summary>
        protected ILoggerEx _log = LogManager.GetLogger("ReportWriter");
        #endregion

        #region Implementation Methods

        /// <summary>
        /// Implemented in derived class; checks the
        /// DataView to see whether the tables exist
        /// </summary>
        /// <param name="dataView">DataView</param>
        /// <returns>bool.</returns>
        public abstract bool CheckSchema(DataView dataView);

        /// <summary>
        /// Table Name array for verification of schema
        /// </summary>
        public static string[] TableNames
        {
            get { return _tableNames; }
        }

        /// <summary>
        /// Checks for all tables exist in datatable
        /// </summary>
        /// <param name="table">Datatable</param>
        /// <returns>bool.</returns>
        public virtual bool CheckForAllTables(DataTable table)
        {
            int numTablesFound = 0;

            foreach (DataRow row in table.Rows)
            {
                for (int i = 0; i < TableNames.Length; i++)
                {

                    // Case-sensitive ordinal match. A row whose TABLE_NAME is DBNull becomes an
                    // empty string and never matches, and a table with no TABLE_NAME column
                    // throws.
                    if (row["TABLE_NAME"].ToString().Equals(TableNames[i]))
                    {
                        numTablesFound++;
                        // Stop at the first match so each row adds at most one to the count.
                        break;
                    }
                }
            }

            // Tables not in the list are ignored, and an empty DataTable gives false. A name
            // appearing in two rows counts twice.
            if (numTablesFound == TableNames.Length)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Gets the reporting DB size.
        /// </summary>
        /// <param name="dbPath">The db path.</param>
        /// <returns></returns>
        public double GetReportingDBSize(String dbPath)
        {
            double dbSize = 0;

            FileInfo f;

            if (File.Exists(dbPath))
            {
                f = new FileInfo(dbPath);
                // Bytes to megabytes, e.g. 5,242,880 bytes / 1024 / 1024 = 5.0.
                dbSize = f.Length / 1024.0 / 1024.0;
            }
            else
            {
                // A missing file returns 0 instead of throwing, and the size line below is still
                // logged.
                this._log.Error("GetReportingDBSize: ERROR: Reporting DB was not found...File Path [{0}]", dbPath);
            }

            this._log.Info("DB Size: [{0} Mb]", dbSize);
            return dbSize;
        }

        #endregion

        #region Implementation Members

        /// <summary>
        /// Reporting database's schema version
        /// </summary>
        public const
            int SCHEMA_VERSION = 5;


        /// <summary>
        /// List of all neccesary tables
        /// </summary>
        private static readonly
            string[] _tableNames = {"landetro_dle_db_version","meces_emailusers","meces_malware","meces_spam",
					               "meces_users","meces_processed","meces_blockreasons","meces_servers"};
        #endregion
    }
}
