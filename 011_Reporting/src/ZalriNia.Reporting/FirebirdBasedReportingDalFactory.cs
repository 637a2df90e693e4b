/*
 * Sets up an embedded Firebird reporting database and hands out data-access layers over it. On
 * first use it builds the connection string from Filename. If the file is missing, it creates it
 * and runs embedded SQL scripts for tables and relationships; if the file exists, it checks its
 * size and may send an administrator notification. It then runs any version upgrade, verifies that
 * the schema is at version 5 with all tables present, and builds one NHibernate session factory
 * with every table and column name quoted. Open reuses that factory and gives each caller its own
 * newly opened connection, so Filename must be set before either entry point runs.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Remoting;

using FirebirdSql.Data.FirebirdClient;
using MEC;
using MEC.Configuration.Base;
using MEC.ConfigurationServices;
using MEC.NotificationServices;
using FluentNHibernate;
using FluentNHibernate.Mapping;
using FluentNHibernate.Cfg.Db;
using FluentNHibernate.Cfg;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Mapping;
using NHibernate.Util;
using NHibernate.Tool.hbm2ddl;

using LANDETRO.Common.Win.Localization;
using ZalriNia.Logger;
using System.Runtime.Remoting.Activation;

namespace ZalriNia.Reporting
{
    internal class FirebirdBasedReportingDalFactory : IReportingDataAccessLayerFactory, IDisposable
    {
        #region Members
        /// <summary>
        /// Static, so every factory instance writes to the same "ReportWriter" logger.
        /// </summary>
        private static ILoggerEx _log = LogManager.GetLogger("ReportWriter");
        private ISessionFactory _sessionFactory = null;
        /// <summary>
        /// Shared by all instances and used here only for the file-size check; CheckDBSchema builds
        /// its own checker.
        /// </summary>
        private static FirebirdSchemaChecker _schemaChecker = new FirebirdSchemaChecker();
        /// <summary>
        /// 7 * 1024 = 7168, compared directly with what GetReportingDBSize returns, so both must be
        /// in the same unit.
        /// </summary>
        private const double SEVEN_GB = 7 * 1024;
        #endregion

        #region SessionFactory
        /// <summary>
        /// Order matters: the file must exist before upgrades, upgrades must run before the
        /// version-5 schema check, and the schema must pass before NHibernate is configured, or a
        /// ReportingSchemaDoesNotMatchException stops startup.
        /// </summary>
        void InitializeSessionFactory()
        {
            _log.Info("=============================================================================");
            _log.Info("---- Initializing Logging for ZalriNia.Reporting (Using Firebird) -----");
            _log.Info("=============================================================================");

            FbConnectionStringBuilder fb = new FbConnectionStringBuilder
                    {
                        DataSource = "localhost",
                        Database = Filename,
                        UserID = "SYSDBA",
                        Password = "masterkey",
                        ServerType = FbServerType.Embedded,
                        Pooling = false // the client's pool closes embedded connections in parallel, which hangs Firebird 3's engine
                    };

            // Kept for Open and the raw SQL helpers, each of which opens its own connection from
            // it.
            ConnectionString = fb.ToString();

            // A newly created file skips the size check. The return value of CreateTables is not
            // used, so a failed script shows up later as a failed version or schema check.
            if (!File.Exists(Filename))
            {
                FbConnection.CreateDatabase(ConnectionString);
                CreateTables();
            }
            else
            {
                // Check db size
                CheckDbSize();
            }

            // Check version, apply upgrades as appropriate

            CheckForUpgrades();

            // Additional table schema checking

            if (!CheckDBSchema())
                throw new ReportingSchemaDoesNotMatchException("Not all tables were found...stopping reporting");

            var cfg = new FirebirdConfiguration().ConnectionString(ConnectionString);

            // Quoting every mapped table and column makes NHibernate emit quoted identifiers.
            // Firebird uppercases unquoted names, so without this NHibernate's SQL would not find
            // the lowercase quoted tables that the raw queries here use.
            FluentConfiguration fluentconfig = InternalReportingDalData.Configuration.ExposeConfiguration(c =>
                c.ClassMappings.ForEach(pc => {
                    pc.Table.IsQuoted = true;
                    foreach (var col in pc.Table.ColumnIterator)
                        col.IsQuoted = true;
                }))
                .Database(cfg);

            _sessionFactory = fluentconfig.BuildSessionFactory();
        }

        /// <summary>
        /// Runs the embedded FirebirdTables.txt script on one connection, one statement per line,
        /// logging each. The first failing statement is logged and returns false, and the remaining
        /// lines are not run. Only on full success does it go on to CreateTableRelationships and
        /// return that result.
        /// </summary>
        private bool CreateTables()
        {
            try
            {
                _log.Info("Creating tables...");

                Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();

                using (StreamReader sr = new StreamReader(thisExe.GetManifestResourceStream(@"ZalriNia.Reporting.FirebirdTables.txt")))
                {
                    if (sr == null)
                    {
                        _log.Info("StreamReader is NULL");
                        throw new Exception("StreamReader is NULL");
                    }

                    using (FbConnection conn = new FbConnection(ConnectionString))
                    {
                        conn.Open();
                        FbCommand cmd = new FbCommand
                        {
                            Connection = conn
                        };
                        // ReadLine returns null at the end of the stream, which ends the loop;
                        // each line is assigned straight into CommandText.
                        while ((cmd.CommandText = sr.ReadLine()) != null)
                        {
                            _log.Info("Executing SQL [{0}]", cmd.CommandText);
                            cmd.ExecuteNonQuery();
                            _log.Info("Execution succeeded.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Firebird - CreateAllTables() Failed - Error Message [{0}] ", ex.Message);
                _log.Error("Firebird - CreateAllTables() Failed - Stack Trace [{0}] ", ex.StackTrace);
                _log.Error("Firebird - Full Exeption Details [{0}]", ex);

                return false;
            }

            return CreateTableRelationships();
        }

        /// <summary>
        /// Runs the relationships script line by line in the same way, returning false on the first
        /// failing statement. It is also called after an upgrade to recreate relationships once
        /// DropAllConstraintsAndIndexes has removed them.
        /// </summary>
        private bool CreateTableRelationships()
        {
            try
            {
                _log.Info("Creating relationships...");

                Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();

                using (StreamReader sr = new StreamReader(thisExe.GetManifestResourceStream(@"ZalriNia.Reporting.FirebirdRelationships.txt")))
                {
                    if (sr == null)
                    {
                        _log.Info("StreamReader is NULL");
                        throw new Exception("StreamReader is NULL");
                    }

                    using (FbConnection conn = new FbConnection(ConnectionString))
                    {
                        conn.Open();
                        FbCommand cmd = new FbCommand
                        {
                            Connection = conn
                        };
                        while ((cmd.CommandText = sr.ReadLine()) != null)
                        {
                            _log.Info("Executing SQL [{0}]", cmd.CommandText);
                            cmd.ExecuteNonQuery();
                            _log.Info("Execution succeeded.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Firebird - CreateTableRelationships() Failed - Error Message [{0}] ", ex.Message);
                _log.Error("Firebird - CreateTableRelationships() Failed - Stack Trace [{0}] ", ex.StackTrace);
                _log.Error("Firebird - Full Exeption Details [{0}]", ex);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the stored version. If a handler is registered for it, drops all constraints and
        /// indexes, runs the handler and reapplies the relationship script. It writes the new
        /// version only when that script succeeded and the handler changed the number. Any
        /// exception is logged and swallowed, so a failed upgrade surfaces as CheckDBSchema
        /// returning false.
        /// </summary>
        private void CheckForUpgrades()
        {
            try
            {
                int ver = 0;
                using (FbConnection con = new FbConnection(ConnectionString))
                {
                    con.Open();
                    using (FbCommand cmd = new FbCommand("SELECT \"version\" FROM \"landetro_dle_db_version\"", con))
                        ver = Convert.ToInt32(cmd.ExecuteScalar());
                    con.Close();
                }

                var u = new FirebirdSchemaUpgrade();

                // Keyed by the version an upgrade starts from. Only version 4 has a handler, so a
                // database at 4 moves to whatever UpgradeToVer5 writes into newVer, and any other
                // version is left untouched.
                var versionHandlers = new Dictionary<int, Upgrade>();
                versionHandlers.Add(4, u.UpgradeToVer5);
                int newVer = ver;
                bool handledTables = false;

                if (versionHandlers.ContainsKey(ver))
                {
                    FirebirdSchemaUpgrade.DropAllConstraintsAndIndexes(ConnectionString);
                    var upgradeMethod = versionHandlers[ver];
                    // The handler receives newVer by ref and reports the version it reached
                    // through it.
                    upgradeMethod(ref newVer, ConnectionString);
                    handledTables = CreateTableRelationships();
                }
                else
                {
                    // No upgrade was needed, so nothing blocks a version write; but ver equals
                    // newVer here, so none happens.
                    handledTables = true;
                }

                if (handledTables && ver != newVer)
                {
                    // Update the version info.
                    using (FbConnection con = new FbConnection(ConnectionString))
                    {
                        con.Open();
                        // The UPDATE has no WHERE clause, so it sets the version on every row of
                        // the table.
                        using (FbCommand cmd = new FbCommand("UPDATE \"landetro_dle_db_version\" SET \"version\" = " + newVer, con))
                            cmd.ExecuteNonQuery();
                        con.Close();
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("Database upgrade failed - {0}", e);
            }
        }

        /// <summary>
        /// Returns true only when the stored version is exactly 5 and FirebirdSchemaChecker accepts
        /// the database's "Columns" metadata. Any other version is logged and returns false without
        /// inspecting columns; for example, a database left at 4 by a failed upgrade returns false
        /// here.
        /// </summary>
        private bool CheckDBSchema()
        {
            DataView v = null;
            
            int ver;
            using (FbConnection conn = new FbConnection(ConnectionString))
            {
                conn.Open();
                
                using (FbCommand cmd = new FbCommand("SELECT \"version\" FROM \"landetro_dle_db_version\"", conn))
                    ver = Convert.ToInt32(cmd.ExecuteScalar());

                if (ver == 5)
                {
                    // Current version
                    v = new DataView(conn.GetSchema("Columns"));
                }
                else
                {
                    _log.Error("Invalid schema version");
                }

                conn.Close();
            }

            if (v != null)
            {
                return new FirebirdSchemaChecker().CheckSchema(v);
            }

            return false;
        }

        /// <summary>
        /// Only logs and notifies, so an oversized database still goes on to initialize.
        /// </summary>
        private void CheckDbSize()
        {
            _log.Info(">> CheckDbSize()");
            double fdbSize = _schemaChecker.GetReportingDBSize(this.Filename);
            if (fdbSize > SEVEN_GB)
            {
                _log.Info("Reports FDB > 7GB");
                SendSevenGbNotification();
            }

            _log.Info("<< CheckDbSize()");
        }

        /// <summary>
        /// Reads MANAGEREMAIL from the general rule through the remoting configuration service,
        /// then closes the rule and uninitializes the service. Errors are logged and rethrown; the
        /// only caller, SendSevenGbNotification, catches them.
        /// </summary>
        private string GetAdministratorEmail()
        {
            string administratorEmail = "";
            try
            {
                _log.Info("Retrieving administrator's email address...");
                
                // Service activator
                RemotingActivator remActivator = new RemotingActivator();
                // Connect to the configuration service
                ConfigurationService confService = (ConfigurationService)remActivator.GetObject(typeof(ConfigurationService));
                IRule rule = confService.Read("Rule://general/<General>");

                administratorEmail = rule.GetValue("MANAGEREMAIL").ToString();

                _log.Info("Administrator's email address [" + administratorEmail + "]");

                rule.Close();
                confService.UnInit();

                _log.Info("Retrieving administrator's email address...ok");
            }
            catch(Exception ex)
            {
                _log.Info("Error: Failed to retrieve administrator's email address: " + ex);
                throw ex;
            }

            return administratorEmail;
        }

        /// <summary>
        /// Resolves registrykey.ini against the process's current directory, not the assembly's
        /// folder. It then reads the Short value under StandardSchema\CSEC\ProductName\ inside the
        /// registry key that file names.
        /// </summary>
        private string GetShortProductName()
        {
            _log.Info("GetShortProductName: Getting product name...");

            string currentDir  = Directory.GetCurrentDirectory();
            string registrykey = Path.Combine(currentDir, "registrykey.ini");

            _log.Info("GetShortProductName: RegistryKey.ini Path [" + registrykey + "]");
            
            // use LANDETRORegistry.GetStringVal
            LANDETRORegistry registry = new LANDETRORegistry(registrykey);
            string ShortProductName = registry.GetStringVal("StandardSchema\\CSEC\\ProductName\\", "Short");
            
            _log.Info("GetShortProductName: Short product name [" + ShortProductName + "]");			
            _log.Info("GetShortProductName: Getting product name...ok");	        
            
            return ShortProductName;

        }
        #endregion

        #region IBackendDataLayerFactory Members

        /// <summary>
        /// Forces initialization now; otherwise Open does it on its first call.
        /// </summary>
        public void InitializeBackend()
        {
            InitializeSessionFactory();
        }

        /// <summary>
        /// stateless chooses ReportingStatelessDataAccessLayer over ReportingDataAccessLayer. Each
        /// call opens a new connection and passes it to the returned layer; the factory keeps no
        /// reference to it, and Dispose does not close it.
        /// </summary>
        public IReportingDataAccessLayer Open(bool stateless = false)
        {
            // Lazy initialization: the first Open runs the full create, upgrade and schema-check
            // sequence and may throw ReportingSchemaDoesNotMatchException.
            if (_sessionFactory == null)
                InitializeSessionFactory();

            FbConnection conn = new FbConnection(ConnectionString);
            conn.Open();
            IReportingDataAccessLayer ret;
            if (stateless)
                ret = new ReportingStatelessDataAccessLayer(_sessionFactory, conn);
            else
                ret = new ReportingDataAccessLayer(_sessionFactory, conn);
            
            return ret;
        }

        /// <summary>
        /// Fills a template, named from the localized "MEComplete" name plus "reportingdblimit",
        /// with [PRODUCTNAME] and [DETAILS] (the database path). It submits the message with the
        /// administrator's address as both sender and sole recipient. Every exception, including
        /// registry and remoting failures, is logged and swallowed, and the closing "ok" line is
        /// logged even then.
        /// </summary>
        void SendSevenGbNotification()
        {
            _log.Info("Sending 7Gb size notification for Reports FDB...");
            try
            {
                Hashtable productTable = new Hashtable();
                productTable.Add("[PRODUCTNAME]", this.GetShortProductName());
                
                // Get remoting service
                RemotingActivator remActivator = new RemotingActivator();
                INotificationServices notificationServices = (INotificationServices)
                                                            remActivator.GetObject(typeof(INotificationServices));

                NotificationSubsystem notSubsystem = notificationServices.GetNotifications();
                // I'll create a notification using a template called "MEComplete"
                int notificationId = notSubsystem.CreateNotification(LocalizationProvider.GetLocalizedTemplateName("MEComplete") + "reportingdblimit");
                // Set the needed parameters here

                productTable.Add("[DETAILS]", this.Filename);

                MessageEnvelope msg = new MessageEnvelope();
                msg.Sender = GetAdministratorEmail();
                msg.AddRecipient(msg.Sender);

                // Send the message
                notSubsystem.ResolveTemplates(notificationId, productTable);
                notSubsystem.Submit(notificationId, msg);
            }
            catch (Exception ex)
            {
                _log.Error("Error Occured - Source: [{0}]", ex.Source);
                _log.Error("Error Occured - Error Message: [{0}]", ex.Message);
                _log.Error("Error Occured - Stack Trace: [{0}]", ex.StackTrace);
                _log.Error("Error Occured - Full: [{0}]", ex);
            }
            _log.Info("Sending 7Gb size notification for Reports FDB...ok");
        }
        #endregion

        /// <summary>
        /// Closes the session factory if it is still open, then disposes it; does nothing when
        /// initialization never ran.
        /// </summary>
        public void Dispose()
        {
            if (_sessionFactory != null)
            {
                if (!_sessionFactory.IsClosed)
                    _sessionFactory.Close();
                
                _sessionFactory.Dispose();
            }
        }

        #region Properties
        string _connectionString;
        public string ConnectionString
        {
            get { return _connectionString; }
            // Set only in InitializeSessionFactory, so it stays null until then.
            private set { _connectionString = value; }
        }

        string _fileName;
        public string Filename
        {
            get { return _fileName; }
            set { _fileName = value; }
        }
        #endregion
    }
}
