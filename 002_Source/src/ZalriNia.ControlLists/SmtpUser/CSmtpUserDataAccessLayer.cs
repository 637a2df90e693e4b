using System;

using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;

using System.IO;

using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;

using NHibernate;
using NHibernate.Linq;
using NHibernate.Cfg;
using NHibernate.SqlCommand;
using NHibernate.JetDriver;
using FluentNHibernate.Cfg.Db;

using ZalriNia.Logger;

using ZalriNia.ControlLists.SmtpUser.Model;

namespace ZalriNia.ControlLists.SmtpUser
{
    /// <summary>
    /// Each instance owns its own connection and session, but the connection string and session
    /// factory are static and shared by all instances in the process.
    /// </summary>
    public class CSmtpUserDataAccessLayer : ISmtpUserDataAccessLayer
    {
        #region Constructors/Destructors

        public CSmtpUserDataAccessLayer()
        {
        }

        ~CSmtpUserDataAccessLayer()
        {
        }

        /// <summary>
        /// Performing initialization that is valid for all instances of the DataAccessLayer object, ie process wide
        /// initialization.
        /// </summary>
        /// <param name="dbPath">The folder holding the database file</param>
        /// <returns>True if successfully performed first time initialization, False otherwise.</returns>
        public bool Init(string dbPath)
        {
            _log.Info(">> Init()");

            if (!_bMutexCreated)
            {
                // The access rule gives Everyone full control, so processes running under other
                // accounts can open the same named mutex.
                MutexSecurity ms = new MutexSecurity();
                ms.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow));

                // The Global\ prefix makes the mutex visible across sessions, so it serialises
                // first-time initialisation between processes.
                _mLock = new Mutex(false, @"Global\" + "SmtpUserDAL", out _bMutexCreated, ms);
            }

            // InitOnce runs on every Init call, but its static flag lets only the first successful
            // call build the factory.
            bool bSucceeded = InitOnce(dbPath);

            _log.Info("<< Init({0})", bSucceeded.ToString());
            
            return bSucceeded;
        }

        /// <summary>
        /// private helper method that will initialize all the static fields.
        /// </summary>
        /// <param name="dbPath"></param>
        /// <returns></returns>
        private static bool InitOnce(string dbPath)
        {
            bool bSucceeded = true;
            bool bLocked = false;

            try
            {
                // If the lock hasn't been freed after 30 seconds, give up
                if (!CHelper.WaitForMutex(_mLock, 30 * 1000))
                {
                    _log.Error("Failed to aquire mutex after 30 seconds!!");
                    return false;
                }
                // Set only after the wait succeeds, so the finally block never releases a mutex
                // this thread does not hold.
                bLocked = true;
            
                // initialize the variables that are valid for the entire process. This is because
                // the OleDb stuff isn't multiple instance friendly
                if (!_bInitOnce)
                {
                    // The file name is appended here, so dbPath must be the folder, not the file
                    // itself.
                    dbPath = Path.Combine(dbPath, "userlist.mdb");

                    _log.Info("DataAccessLayer - DBPath: " + dbPath);
                    _dbPath = dbPath;

                    _connStr = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + _dbPath;
                    _log.Info("DataAccessLayer - Connection String: " + _connStr);

                    JetDriverConfiguration cfg = JetDriverConfiguration.Standard.ConnectionString(_connStr);
                    
                    try
                    {
                        _sessionFactory = FluentNHibernate.Cfg.Fluently.Configure()
                            .Database(cfg)
                            .Mappings(tmp => { tmp.FluentMappings.Add(typeof(SmtpUserMap)); })
                            .ExposeConfiguration(c => { c.SetProperty("hbm2dll.keywords", "auto-quote"); })
                            .BuildSessionFactory();
                        
                        // Set only after the factory is built; after a failure, a later Init call
                        // tries again.
                        _bInitOnce = true;
                    }
                    catch (Exception e)
                    {
                        _log.Error("Error while creating session factory - Error Message: " + e.Message);
                        _log.Error("Full Details: {0}", e);

                        bSucceeded = false;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error during first time initialization - Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex);

                bSucceeded = false;
            }
            finally
            {
                if (bLocked)
                {
                    _mLock.ReleaseMutex();
                }
            }

            return bSucceeded;
        }

        /// <summary>
        /// The session is closed before the connection it was opened on. Both fields are nulled, so
        /// repeated calls do nothing and Open can recreate them.
        /// </summary>
        private void CleanUp()
        {
            if (null != _session)
            {
                if (_session.IsOpen)
                {
                    _session.Close();
                }
                _session.Dispose();
                _session = null;
            }

            if (null != _conn)
            {
                if (_conn.State == System.Data.ConnectionState.Open)
                {
                    _conn.Close();
                }
                _conn.Dispose();
                _conn = null;
            }
        }
        #endregion

        #region IDAL
        /// <summary>
        /// Open the connection if necessary, but do not begin a transaction
        /// </summary>
        public virtual void Open()
        {
            // The connection is built from the static connection string, so Init must have
            // succeeded before Open.
            if (null == _conn)
            {
                _conn = new NHibernate.JetDriver.JetDbConnection(_connStr);
            }

            // open the connection if it isn't open
            if (_conn.State == System.Data.ConnectionState.Closed)
            {
                // Open failures are logged and not rethrown.
                try
                {
                    _conn.Open();
                }
                catch (System.Exception e)
                {
                    _log.Error("Error while trying to open connection without transaction. Connection string: " + _conn.ConnectionString);
                    _log.Error("Error Message: " + e.Message);
                    _log.Error("Full Details: {0}", e);
                }
            }

            if (null == _session || !_session.IsOpen)
            {
                // The session runs on this connection rather than one from the factory, so CleanUp
                // closes the connection separately.
                _session = _sessionFactory.OpenSession(_conn);
            }
        }

        /// <summary>
        /// Closes the session and the session's underlying connection.
        /// </summary>
        public virtual void Close()
        {
            CleanUp();
        }

        /// <summary>
        /// Commits all pending updates to the database
        /// </summary>
        public virtual void Commit()
        {
            // Flush sends pending changes directly; Open begins no transaction, so none is
            // committed here.
            _session.Flush();
        }

        /// <summary>
        /// Gets the session factory that was built when initialization is done
        /// </summary>
        public ISessionFactory SessionFactory
        {
            get
            {
                return _sessionFactory;
            }
        }

        public void Dispose()
        {
            CleanUp();
        }

        public IRepository<T> GetRepositoryFor<T>()
        {
            // The repository gets whatever session Open left: null before Open or after Close.
            return new CRepository<T>(_session);
        }

        #endregion
        
        #region Private Variables
        private static ILoggerEx _log = LogManager.GetLogger(typeof(CSmtpUserDataAccessLayer).Namespace);
        private NHibernate.ISession _session;
        private NHibernate.JetDriver.JetDbConnection _conn;

        private static string _dbPath;
        private static string _connStr;

        private static ISessionFactory _sessionFactory = null;
        private static bool _bInitOnce = false;

        private static bool _bMutexCreated = false;
        private static Mutex _mLock = null;
        #endregion
    } // public class CSmtpUserDataAccessLayer
} // namespace ZalriNia.ControlLists.SmtpUser
