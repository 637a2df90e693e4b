/*
 * Reads and writes the anti-virus settings database through NHibernate over a Jet connection. Init
 * must run first: it builds one session factory per process for avapicfg.mdb in the given folder,
 * guarded by a machine-wide named mutex. Each instance then holds its own connection and session,
 * which Open creates and Close drops. Each auto-update method runs Open, a repository query,
 * Commit and Close in turn, and GetRepositoryFor binds repositories to whatever session is open at
 * that moment.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using NHibernate;
using NHibernate.JetDriver;

using MEC.Configuration.Base;
using ZalriNia.ControlLists.AdvancedEmailSecurity;
using ZalriNia.ControlLists.AntiVirus;
using ZalriNia.Logger;

namespace ZalriNia.ControlLists.DataAccess
{
    /// <summary>
    /// The anti-virus and advanced e-mail security settings in avapicfg.mdb: the virus scan engines, their order,
    /// the trojan and e-mail exploit engines, and each engine's automatic updates.
    /// </summary>
    public class CAVDataAccessLayer : IAVDataAccessLayer, IAESDataAccessLayer
    {
        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.AVDAL");

        /// <summary>
        /// Shared by all instances and built once by InitOnce; it stays null until Init succeeds,
        /// so calling Open before that fails.
        /// </summary>
        private static ISessionFactory _sessionFactory = null;

        private static string _dbPath;
        private static string _connStr;

        private ISession _session;
        private JetDbConnection _conn;

        /// <summary>
        /// Set only after the factory is built, so a failed build leaves it false and the next Init
        /// tries again.
        /// </summary>
        private static bool _bInitOnce = false;

        private static bool _bMutexCreated = false;
        private static Mutex _mLock = null;

        public bool Init(string dbPath)
        {
            _log.Info(">> Init()");

            if (!_bMutexCreated)
            {
                // Everyone gets full control so processes under any account can open the same
                // Global\AVDAL mutex; the out flag receives whether this call created it.
                var securitySettings = new MutexSecurity();
                securitySettings.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow));
                _mLock = new Mutex(false, "Global\\AVDAL", out _bMutexCreated, securitySettings);
            }

            bool bRetVal = InitOnce(dbPath);

            _log.Info("<< Init({0})", bRetVal.ToString());
            return bRetVal;
        }

        private static bool InitOnce(string dbPath)
        {
            bool bRetVal = true;

            // Serializes building the factory across threads and processes; after 30 seconds
            // without the mutex, Init returns false and leaves the factory untouched.
            if (!CHelper.WaitForMutex(_mLock, 30000))
            {
                _log.Error("Failed to aquire mutex after 30 seconds!!");
                return false;
            }

            try
            {
                if (!_bInitOnce)
                {
                    // dbPath is a folder: for C:\Data the file is C:\Data\avapicfg.mdb and the
                    // connection string ends in Data Source=C:\Data\avapicfg.mdb.
                    _dbPath = Path.Combine(dbPath, "avapicfg.mdb");
                    _log.Info("DataAccessLayer - DBPath: " + _dbPath);

                    _connStr = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + _dbPath;
                    _log.Info("DataAccessLayer - Connection String: " + _connStr);

                    // Only entity types mapped here can be loaded or saved through sessions from
                    // this factory.
                    _sessionFactory = Fluently.Configure()
                        .Database(JetDriverConfiguration.Standard.ConnectionString(_connStr))
                        .Mappings(m => m.FluentMappings
                            .Add(typeof(ZalriNia.ControlLists.AntiVirus.VirusScanList.Model.VirusScanListMap))
                            .Add(typeof(ZalriNia.ControlLists.AntiVirus.VirusScanList.Model.PriorityMap))
                            .Add(typeof(ZalriNia.ControlLists.AntiVirus.VirusScan.Model.VirusScanMap))
                            .Add(typeof(ZalriNia.ControlLists.AdvancedEmailSecurity.Trojan.Model.TrojanMap))
                            .Add(typeof(ZalriNia.ControlLists.AdvancedEmailSecurity.EmailExploit.Model.EmailExploitMap))
                            .Add(typeof(ZalriNia.ControlLists.AdvancedEmailSecurity.EmailExploit.Model.EmailExploitListItemMap))
                            .Add(typeof(ZalriNia.ControlLists.Common.AutoUpdateMap)))
                        .ExposeConfiguration(c => c.SetProperty("hbm2dll.keywords", "auto-quote"))
                        .BuildSessionFactory();

                    _bInitOnce = true;
                }
            }
            catch (Exception e)
            {
                _log.Error("Error while creating session factory - Error Message: {0}", e.Message);
                _log.Error("Full Error Details: {0}", e.ToString());
                bRetVal = false;
            }
            finally
            {
                // The try starts only after the wait succeeded, so the mutex is released only
                // while held, even when building the factory throws.
                _mLock.ReleaseMutex();
            }

            return bRetVal;
        }

        /// <summary>
        /// Reuses an existing connection and session, reopens a closed connection, and opens a new
        /// session only when none is open; it needs the static connection string and factory from a
        /// successful Init.
        /// </summary>
        public virtual void Open()
        {
            if (_conn == null)
            {
                _conn = new JetDbConnection(_connStr);
            }

            if (ConnectionState.Closed == _conn.State)
            {
                _conn.Open();
            }

            if (_session == null || !_session.IsOpen)
            {
                _session = _sessionFactory.OpenSession(_conn);
            }
        }

        /// <summary>
        /// Only flushes the session's pending changes; no transaction is begun here.
        /// </summary>
        public virtual void Commit()
        {
            _session.Flush();
        }

        public virtual void Close()
        {
            CleanUp();
        }

        /// <summary>How often (hours) the engine's updates are checked for.</summary>
        public void UpdateAutoUpdateInterval(String id, Int32 interval)
        {
            Open();
            try
            {
                var autoUpdates = GetRepositoryFor<AutoUpdate>();
                AutoUpdate autoUpdate = autoUpdates.FirstOrDefault(x => x.ID == id);
                // An ID with no row gets a new one with the rule enabled; for example, id X and
                // interval 24 give ID X, EnableRule true, CheckUpdates 24. Otherwise only
                // CheckUpdates changes.
                if (autoUpdate == null)
                {
                    autoUpdates.Insert(new AutoUpdate { ID = id, EnableRule = true, CheckUpdates = interval });
                }
                else
                {
                    autoUpdate.CheckUpdates = interval;
                    autoUpdates.Update(autoUpdate);
                }
                Commit();
            }
            finally
            {
                // Runs even when a step throws, so changes Commit did not flush are dropped with
                // the session.
                Close();
            }
        }

        public Int32 GetAutoUpdateInterval(String id)
        {
            Open();
            try
            {
                AutoUpdate autoUpdate = GetRepositoryFor<AutoUpdate>().FirstOrDefault(x => x.ID == id);
                // An ID with no row reads as 0, the same as a stored 0.
                return autoUpdate == null ? 0 : autoUpdate.CheckUpdates;
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Setting each field to null lets this run repeatedly and makes the next Open start over.
        /// </summary>
        private void CleanUp()
        {
            if (_session != null)
            {
                if (_session.IsOpen)
                {
                    _session.Close();
                }
                _session.Dispose();
                _session = null;
            }

            if (_conn != null)
            {
                if (ConnectionState.Open == _conn.State)
                {
                    _conn.Close();
                }
                _conn.Dispose();
                _conn = null;
            }
        }

        public void Dispose()
        {
            CleanUp();
        }

        /// <summary>
        /// The repository keeps the session current at this call, so get it after Open and use it
        /// only until Close.
        /// </summary>
        public IRepository<T> GetRepositoryFor<T>()
        {
            return new CRepository<T>(_session);
        }
    }
}
