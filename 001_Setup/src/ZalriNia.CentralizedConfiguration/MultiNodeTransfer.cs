/*
 * Prepares and starts the multi-node transfer system. Init points a SQL Server Compact connection
 * string at a database file under the control lists path. On first run it creates the file and its
 * schema; otherwise it adds rows for newly added modules. It then fills the handler map from the
 * two registration helpers, hands this object, the shared CTransfersMonitor and the connection
 * string to a MultiNodeTransferManager, and starts the timers. The ModuleVersion table holds one
 * LastUpdate per module, seeded with SqlDateTime.MinValue and rewritten by ResetModuleTimestamps.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Data.SqlTypes;
using System.IO;
using System.Reflection;
using MEC.Configuration.Base;
using ZalriNia.Logger;
using Module = MEC.Configuration.Base.Module;

using ZalriNia.ControlLists;
using MEC;

namespace ZalriNia.CentralizedConfiguration
{
    /// <summary>
    /// Logic class encapsulating logic for multi node transfers
    /// mainly monitoring...
    /// </summary>
    public class MultiNodeTransfer
    {
        #region Private Member Variables

        private static readonly ILoggerEx _log = LogManager.GetLogger("Multinode.Transfers");
        private static readonly ILoggerEx _logItem = LogManager.GetLogger("Multinode.Transfers.Items");
        private readonly CTransfersMonitor _transferMonitor;
        private readonly IMultiNodeTransferTimerManager _multiNodeTransferTimerManager;
        /// <summary>
        /// Guards IsExiting; it is internal so other code in the assembly can read the flag under
        /// the same lock.
        /// </summary>
        internal readonly object TransferRecordLockObject;
        internal bool IsExiting;
        private IRemotingHelper _remotingHelper;
        private IMultiNodeTransferManager _multiNodeTransferManager;
        /// <summary>
        /// Filled in Init by the registration helpers and passed by reference to the timer manager.
        /// </summary>
        private readonly Dictionary<Module, IMultiNodeTransferHandler> _transferHandlers = new Dictionary<Module, IMultiNodeTransferHandler>();
        /// <summary>
        /// Stays empty until Init runs; ResetModuleTimestamps checks for that to tell whether
        /// initialization has happened.
        /// </summary>
        private string _connectionString = string.Empty;

        #endregion Private Member Variables

        #region Constructors

        public MultiNodeTransfer(CTransfersMonitor monitor)
        {
            _transferMonitor = monitor;
            // The timer manager exists from construction, but it only gets its collaborators and
            // starts in Init.
            _multiNodeTransferTimerManager = new MultiNodeTransferTimerManager();
            TransferRecordLockObject = new object();
            IsExiting = false;
        }
        #endregion Constructors

        #region Properties

        /// <summary>
        /// Created through RemotingActivator on first access and cached in the field afterwards.
        /// </summary>
        public IRemotingHelper RemotingHelper
        {
            get
            {
                if (_remotingHelper != null)
                    return _remotingHelper;

                var ra = new RemotingActivator();
                _remotingHelper = (IRemotingHelper)ra.GetObject(typeof(IRemotingHelper));
                return _remotingHelper;

            }
        }

        #endregion Properties
        #region Public Methods

        public void Init()
        {
            _log.Info(">> Init()");
            var dbpath = Path.Combine(CHelper.GetControlListsPath(), CHelper.MultiNodeDBName);
            // Max Database Size is in megabytes and Default Lock Timeout in milliseconds, so the
            // file can grow to 2048 MB and lock waits last up to 10 seconds.
            _connectionString = string.Format("Data Source={0}; SSCE:Max Database Size=2048;SSCE:Default Lock Timeout=10000", dbpath);
            _log.Info("Database Path: {0}", dbpath);
            _log.Info("Connection String: {0}", _connectionString);

            // Only the file's existence decides the path. A new file gets the full schema and one
            // row per module; an existing file only gets rows for modules it lacks.
            if (!File.Exists(dbpath))
            {
                _log.Info("Database does not exist...creating");

                using (var engine = new SqlCeEngine(_connectionString))
                {
                    engine.CreateDatabase();
                }

                // The file exists once CreateDatabase returns, so if the schema step then fails,
                // later runs take the existing-database path.
                InsertModuleVersions();

            }
            else
            {
                _log.Info("Database already created!");
                AddMissingModulesOnProductUpdate();
            }

            // Setup Transfer Handlers
            TransferHandlerCoreRegistrationHelper.SetupHandlers(_transferHandlers);
            TransferHandlerContentRegistrationHelper.SetupHandlers(_transferHandlers);

            // Start the Transfer System and Timers
            _multiNodeTransferManager = new MultiNodeTransferManager(this, _transferMonitor, _connectionString);
            // Both helpers have already filled the handler map, so it is populated when it reaches
            // the timer manager and the timers start.
            _multiNodeTransferTimerManager.Init(this, _multiNodeTransferManager, _transferHandlers);
            _multiNodeTransferTimerManager.StartTimers();

            _log.Info("<< Init()");
            _logItem.Info("<< MultiNode - Init");
        }

        public void Uninit()
        {
            _log.Info(">> Uninit()");

            _log.Info("Service is exiting...stopping process");
            // Taking the lock makes the flag change wait for any section that currently holds
            // TransferRecordLockObject.
            lock (TransferRecordLockObject)
            {
                IsExiting = true;
            }
            _log.Info("<< Uninit()");
        }


        /// <summary>
        /// resets the module timestamps
        /// </summary>
        /// <param name="timeStamp">timeStamp to use for the reset</param>
        /// <returns></returns>
        public bool ResetModuleTimestamps(SqlDateTime timeStamp)
        {
            _log.Info(">> ResetModuleTimestamps({0})", timeStamp);
            // Before Init there is no database to update, so the method reports success without
            // doing anything.
            if (_connectionString == string.Empty)
            {
                _log.Info("Module not yet initialized...returning");
                _log.Info("<< ResetModuleTimestamps()");
                return true;
            }

            var ret = true;

            using (SqlCeConnection conn = new SqlCeConnection(_connectionString))
            {
                try
                {
                    conn.Open();
                    var sql = "UPDATE [ModuleVersion] SET [LastUpdate] = @lastupdate";
                    // With MinValue, every row is set to MinValue. With any other timestamp T,
                    // only rows still at MinValue get T, so rows already stamped keep their dates.
                    if ((timeStamp != SqlDateTime.MinValue) == true)
                        sql = string.Format("{0} WHERE [LastUpdate] = @prevupdate", sql);

                    _log.Info("SQL: {0}", sql);
                    using (SqlCeCommand cmd = new SqlCeCommand(sql, conn))
                    {
                        // The prevupdate parameter is added only when the WHERE clause uses it,
                        // matching the SQL built above.
                        cmd.Parameters.Add(new SqlCeParameter("lastupdate", timeStamp));
                        if ((timeStamp != SqlDateTime.MinValue) == true)
                            cmd.Parameters.Add(new SqlCeParameter("prevupdate", SqlDateTime.MinValue));

                        var recs = cmd.ExecuteNonQuery();
                        _log.Info("Records Updated [{0}]", recs);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Failed to reset timestamps: {0}", ex);
                    // Any failure, including opening the connection, is logged and returns false;
                    // the using block still disposes the connection.
                    ret = false;
                }
            }
            _log.Info("<< ResetModuleTimestamps({0})", ret);
            return ret;

        }

        /// <summary>
        /// Resets the module timestamps..uses datetime.minvalue as the default
        /// </summary>
        /// <returns></returns>
        public bool ResetModuleTimestamps()
        {
            return ResetModuleTimestamps(SqlDateTime.MinValue);
        }


        #endregion Public Methods
        #region Private methods

        /// <summary>
        /// Checks each Module value for a ModuleVersion row and inserts a MinValue row where the
        /// count is 0. Positional ? parameters bind in the order they are added. The first
        /// exception is logged and ends the loop, so the remaining modules wait for the next run.
        /// </summary>
        private void AddMissingModulesOnProductUpdate()
        {
            _log.Info("Checking for new added modules...");
            using (SqlCeConnection conn = new SqlCeConnection(_connectionString))
            {
                try
                {
                    conn.Open();
                    var sql = String.Empty;

                    foreach (var value in Enum.GetValues(typeof(Module)))
                    {
                        sql = "SELECT COUNT(*) FROM [ModuleVersion] WHERE [SourceModule] = ?";
                        SqlCeCommand command = new SqlCeCommand(sql, conn);
                        command.Parameters.Add(new SqlCeParameter("module", (int)value));
                        int i = (int)command.ExecuteScalar();
                        if (i == 0)
                        {
                            sql = "INSERT INTO [ModuleVersion] ([SourceModule], [LastUpdate]) VALUES (?,?)";
                            SqlCeCommand sqlCmd = new SqlCeCommand(sql, conn);
                            sqlCmd.Parameters.Add(new SqlCeParameter("module", (int)value));
                            sqlCmd.Parameters.Add(new SqlCeParameter("lastupdate", SqlDateTime.MinValue));
                            sqlCmd.ExecuteNonQuery();

                            _log.Info("New module found ({0}) success creating it in database.", value.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Error while inserting new added modules. Error Message: {0}", ex.Message);
                    _log.Error("Full Error Details: {0}", ex.ToString());
                }

                _log.Info("End checking for new added modules.");
            }
        }

        /// <summary>
        /// Runs each line of the embedded TransfersDB.txt resource as its own command, so every
        /// schema statement must sit on a single line. It then seeds one MinValue row per Module
        /// value. Errors are logged, not rethrown.
        /// </summary>
        private void InsertModuleVersions()
        {
            using (SqlCeConnection conn = new SqlCeConnection(_connectionString))
            {
                try
                {
                    conn.Open();
                    var sql = String.Empty;
                    var schemaStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZalriNia.CentralizedConfiguration.TransfersDB.txt");
                    using (var reader = new StreamReader(schemaStream))
                    {
                        while ((sql = reader.ReadLine()) != null)
                        {
                            using (var command = new SqlCeCommand(sql, conn))
                            {
                                command.ExecuteNonQuery();
                            }
                        }

                        foreach (var value in Enum.GetValues(typeof(Module)))
                        {
                            sql = "INSERT INTO [ModuleVersion] ([SourceModule], [LastUpdate]) VALUES (?,?)";
                            using (var sqlCmd = new SqlCeCommand(sql, conn))
                            {
                                sqlCmd.Parameters.Add(new SqlCeParameter("module", (int)value));
                                sqlCmd.Parameters.Add(new SqlCeParameter("lastupdate", SqlDateTime.MinValue));
                                sqlCmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Error while creating transfers database. Error Message: {0}", ex.Message);
                    _log.Error("Full Error Details: {0}", ex.ToString());
                }

            }
        }
        #endregion Private methods
    }
}
