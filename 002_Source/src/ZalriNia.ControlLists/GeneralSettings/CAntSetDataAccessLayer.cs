/*
 * Supplies NHibernate sessions over the Jet database file config.mdb, mapped through AntispamMap.
 * The session factory, the connection string and a machine-wide named mutex are static, so every
 * instance in the process shares them. Init must succeed before Open, which lazily opens this
 * instance's own connection and a session on it; GetRepositoryFor then wraps that session. Close
 * or Dispose release the session before the connection and reset both, so the same instance can be
 * opened again.
 */
using System;
using System.Data;
using System.IO;
using System.Security.AccessControl;
using System.Threading;
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using ZalriNia.ControlLists.GeneralSettings.Antispam.Model;
using ZalriNia.Logger;
using MEC.Configuration.Base.ControlLists;
using NHibernate;
using NHibernate.JetDriver;
using Configuration = NHibernate.Cfg.Configuration;

namespace ZalriNia.ControlLists.GeneralSettings
{
    public class CAntSettDataAccessLayer : IAntSettDataAccessLayer, IDisposable
    {
        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.AntispamDAL");
        private static String _dbPath;

        private static String _connStr;

        /// <summary>
        /// _session and _conn belong to each instance, while the static fields around them are
        /// shared by all instances in the process.
        /// </summary>
        private ISession _session = null;

        private JetDbConnection _conn = null;
        private static ISessionFactory _sessionFactory = null;
        private static bool _bInitOnce = false;
        private static bool _bMutexCreated = false;
        private static Mutex _mLock = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public CAntSettDataAccessLayer()
        {
        }

        ~CAntSettDataAccessLayer()
        {
        }

        /// Initialize this class
        public bool Init(String dbPath)
        {
            _log.Info(">> Init()");
            bool result;
            // A named mutex in the Global namespace is created or opened, with full control
            // granted to the world SID so processes under other accounts can open it too. The
            // mutex serialises the one-time setup in InitOnce across processes and threads.
            if (!_bMutexCreated)
            {
                MutexSecurity mSecurity = new MutexSecurity();
                mSecurity.AddAccessRule(new MutexAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null), MutexRights.FullControl,
                    AccessControlType.Allow));

                _mLock = new Mutex(false, "Global\\AntispamDAL", out _bMutexCreated, mSecurity);
            }

            result = InitOnce(dbPath);

            _log.Info("<< Init({0})", result.ToString());
            return result;
        }

        /// Initialize this class - First time only.
        private static bool InitOnce(String dbPath)
        {
            bool result = true;
            bool acquired = true;

            try
            {
                // The wait lasts up to 30,000 ms. On timeout, acquired is cleared so the finally
                // block does not release a mutex this thread never obtained. An
                // AbandonedMutexException from WaitOne still grants ownership and leaves acquired
                // true, so the outer catch logs it and the mutex is still released.
                if (_mLock.WaitOne(30000) == false)
                {
                    _log.Error("Failed to aquire mutex after 30 seconds!!");
                    acquired = false;
                    return false;
                }

                // The flag is checked while holding the mutex, so only the first successful call
                // builds the factory. It is set only after the build succeeds, so a failed build
                // is retried by the next Init. Once it is set, later calls ignore their dbPath and
                // keep the first connection string.
                if (_bInitOnce == false)
                {
                    // dbPath names a directory; for example "data" becomes "data\config.mdb".
                    dbPath = Path.Combine(dbPath, "config.mdb");

                    _log.Info("DataAccessLayer - DBPath: " + dbPath);
                    _dbPath = dbPath;
                    _connStr = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + _dbPath;
                    _log.Info("DataAccessLayer - Connection String: " + _connStr);
                    JetDriverConfiguration persistenceConfig = JetDriverConfiguration.Standard.ConnectionString(_connStr);

                    try
                    {
                        // AntispamMap is the only mapping registered, so sessions from this
                        // factory know only the entities that map defines.
                        _sessionFactory = Fluently.Configure().Database(persistenceConfig).Mappings(c => { c.FluentMappings.Add(typeof(AntispamMap)); })
                                                  .ExposeConfiguration(c =>
                                                                           {
                                                                               c.SetProperty("hbm2dll.keywords",
                                                                                             "auto-quote");
                                                                           }).BuildSessionFactory();

                        _bInitOnce = true;
                    }
                    catch (System.Exception ex)
                    {
                        _log.Error("Error while creating session factory - Error Message: " + ex.Message);
                        _log.Error("Full Details: {0}", ex);
                        result = false;
                    }
                }
            }
            catch (System.Exception ex)
            {
                _log.Error("Error during first time initialization - Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex);
                result = false;
            }
            finally
            {
                if (acquired)
                {
                    _mLock.ReleaseMutex();
                }
            }

            return result;
        }


        /// CleanUp
        private void CleanUp()
        {
            // The session is closed and disposed before the connection it was opened on. Nulling
            // both fields lets CleanUp run again harmlessly and lets a later Open start fresh.
            if (_session != null)
            {
                // Close session...
                if (_session.IsOpen == true)
                {
                    _session.Close();
                }

                _session.Dispose();
                _session = null;
            }

            // If connection is not closed...
            if (_conn != null)
            {
                // Close connection...
                if (ConnectionState.Open == _conn.State)
                {
                    _conn.Close();
                }

                _conn.Dispose();
                _conn = null;
            }
        }

        public virtual void Open()
        {
            // The connection is built from _connStr, so a successful Init must come first. It is
            // created once and reused for the life of the instance.
            if (_conn == null)
            {
                _conn = new JetDbConnection(_connStr);
            }

            if (_conn.State == ConnectionState.Closed)
            {
                // A failure to open is only logged, so execution continues and the session below
                // is still opened on that connection.
                try
                {
                    _conn.Open();
                }
                catch (System.Exception ex)
                {
                    _log.Error("Error while trying to open connection without transaction. Connection string: " + _conn.ConnectionString);
                    _log.Error("Error Message: " + ex.Message);
                    _log.Error("Full Details: {0}", ex);
                }
            }

            // A session that is still open is reused; a closed one is replaced by a new session on
            // the same connection. _sessionFactory is null until some Init has succeeded.
            bool needsNewSession = _session == null || (!_session.IsOpen);

            if (needsNewSession)
            {
                _session = _sessionFactory.OpenSession(_conn);
            }

        }

        public virtual void Close()
        {
            CleanUp();
        }

        public virtual void Commit()
        {
            // Commit only flushes pending changes through the session; no transaction is begun or
            // committed here.
            _session.Flush();
        }

        public ISessionFactory SessionFactory
        {
            // Exposes the static factory shared by all instances; it stays null until an Init
            // succeeds.
            get { return _sessionFactory; }
        }

        public void Dispose()
        {
            CleanUp();
        }

        public IRepository<T> GetRepositoryFor<T>()
        {
            // Each call wraps whatever _session currently holds in a new CRepository, so Open has
            // to run first.
            return new CRepository<T>(_session);
        }
    }
}
