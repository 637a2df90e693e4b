/*
 * Opens NHibernate sessions over a Jet database file for the sanitizer rule, white list and
 * exclusion tables. The session factory, path and connection string are static and built once per
 * process under a machine-wide named mutex, while each instance owns its own connection and
 * session. Callers run Init, then Open, then take repositories and call Commit. Close or Dispose
 * comes last and drops the session and connection, so the next Open builds fresh ones.
 */
using System;
using System.Data;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using FluentNHibernate.Cfg.Db;
using ZalriNia.ControlLists.HtmlSanitizer.Model;
using ZalriNia.Logger;
using NHibernate;
using FluentNHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.JetDriver;
using NHibernate.Mapping;

namespace ZalriNia.ControlLists.HtmlSanitizer
{
    class HtmlSanitizerDataAccessLayer : IHtmlSanitizerDataAccessLayer
    {
        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.HtmlSanitizerDAL");

        /// <summary>
        /// Shared by every instance in the process and set only by a successful InitOnce, which
        /// Open relies on.
        /// </summary>
        private static ISessionFactory _sessionFactory = null;

        private static string _dbPath;
        private static string _connStr;

        private ISession _session;
        private JetDbConnection _conn;

        /// <summary>
        /// Set only after the factory is built. A failed build leaves it false so the next Init
        /// tries again, and once it is true any later dbPath is ignored.
        /// </summary>
        private static bool _bInitOnce = false;

        /// <summary>
        /// Holds the Mutex constructor's createdNew result, so it is true only when this process
        /// created the named mutex. If the mutex already existed, each Init opens a new handle to
        /// it.
        /// </summary>
        private static bool _bMutexCreated = false;
        private static Mutex _mLock = null;

        public bool Init(string dbPath)
        {
            _log.Info(">> Init()");

            bool bRetVal = true;

            if (!_bMutexCreated)
            {
                var securitySettings = new MutexSecurity();
                // The rule grants the world SID full control, so processes running under other
                // accounts can open the same Global mutex.
                securitySettings.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow));
                _mLock = new Mutex(false, "Global\\HtmlSanitizerDAL", out _bMutexCreated, securitySettings);
            }

            bRetVal = InitOnce(dbPath);

            _log.Info("<< Init({0})", bRetVal.ToString());
            return bRetVal;
        }

        private static bool InitOnce(string dbPath)
        {
            bool bRetVal = true;
            bool bLocked = false;

            try
            {
                // Waits up to 30000 ms (30 seconds) for the cross-process lock. On timeout Init
                // returns false and nothing is built.
                if (!_mLock.WaitOne(30000))
                {
                    _log.Error("Failed to aquire mutex after 30 seconds!!");
                    return false;
                }
                bLocked = true;

                if (!_bInitOnce)
                {
                    // dbPath is a folder and the file name is appended, so C:\Data becomes
                    // C:\Data\avapicfg.mdb.
                    dbPath = Path.Combine(dbPath, "avapicfg.mdb");
                    _log.Info("DataAccessLayer - DBPath: " + dbPath);
                    _dbPath = dbPath;

                    _connStr = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + _dbPath;
                    _log.Info("DataAccessLayer - Connection String: " + _connStr);


                    var db = JetDriverConfiguration.Standard.ConnectionString(_connStr);

                    try
                    {
                        // The factory maps the rule, exclusion and white list classes. Building it
                        // in its own try keeps _bInitOnce false if the build fails.
                        _sessionFactory = Fluently.Configure()
                                                    .Database(db)
                                                    .Mappings(c => { c.FluentMappings.Add(typeof(HtmlSanitizerMap)); })
                                                    .Mappings(c => { c.FluentMappings.Add(typeof(HtmlExclusionMap)); })
                                                    .Mappings(c => { c.FluentMappings.Add(typeof(HtmlWhiteListEntryMap)); })
                                                    .ExposeConfiguration((c) =>
                                                                         {
                                                                             c.SetProperty("hbm2dll.keywords",
                                                                                           "auto-quote");
                                                                         })
                                                             .BuildSessionFactory();

                        _bInitOnce = true;
                    }
                    catch (Exception e)
                    {
                        _log.Error("Error while creating session factory - Error Message: " + e.Message);
                        _log.Error("Full Details: {0}", e.ToString());
                        bRetVal = false;
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("Error during first time initialization - Error Message: " + e.Message);
                _log.Error("Full Details: {0}", e.ToString());
                bRetVal = false;
            }
            finally
            {
                if (bLocked)
                {
                    // Released only when WaitOne succeeded, because releasing a mutex the thread
                    // does not own throws.
                    _mLock.ReleaseMutex();
                }
            }

            return bRetVal;
        }

        /// <summary>
        /// Closes the session before its connection and nulls both, which tells Open that new ones
        /// are needed.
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

        /// <summary>
        /// Reuses this instance's connection and session while they are open. A failed connection
        /// Open is only logged, and the session is still opened on that connection.
        /// </summary>
        public virtual void Open()
        {
            if (_conn == null)
            {
                _conn = new JetDbConnection(_connStr);
            }

            if (ConnectionState.Closed == _conn.State)
            {
                try
                {
                    _conn.Open();
                }
                catch (Exception e)
                {
                    _log.Error("Error while trying to open connection without transaction. Connection string: " + _conn.ConnectionString);
                    _log.Error("Error Message: " + e.Message);
                    _log.Error("Full Details: {0}", e);
                }
            }

            if (_session == null || !_session.IsOpen)
            {
                // The session runs on the connection supplied here instead of one from the
                // factory, which is why CleanUp closes both itself.
                _session = _sessionFactory.OpenSession(_conn);
            }
        }

        public virtual void Close()
        {
            CleanUp();
        }

        /// <summary>
        /// Flush sends pending changes through the session; this class begins no transaction.
        /// </summary>
        public virtual void Commit()
        {
            _session.Flush();
        }

        public ISessionFactory SessionFactory
        {
            get { return _sessionFactory; }
        }

        public void Dispose()
        {
            CleanUp();
        }

        /// <summary>
        /// Each call wraps the current session, so Open must run first, and the repository cannot
        /// be used after Close or Dispose has disposed that session.
        /// </summary>
        public IRepository<T> GetRepositoryFor<T>()
        {
            return new CRepository<T>(_session);
        }
    }
}
