/*
 * Gives data access to a Jet config.mdb database that holds perimeter SMTP servers and a flag in
 * the [edt] table. Init must run first: under a machine-wide named mutex it builds one static
 * NHibernate session factory per process, mapped with PerimeterSmtpMap. Each instance then keeps
 * its own Jet connection and session, created by Open and torn down by Close or Dispose. The raw
 * SQL flag methods and GetRepositoryFor all use that pair, so they only work between Open and
 * Close. The connection string, the factory and the init flag are static and shared by every
 * instance.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using ZalriNia.Logger;
using ZalriNia.ControlLists.PerimeterSmtp.Model;
using NHibernate;
using FluentNHibernate.Cfg.Db;
using FluentNHibernate.Cfg;
using NHibernate.JetDriver;

namespace ZalriNia.ControlLists.PerimeterSmtp
{
    #region DAL

    /// <summary>
    /// Per-instance connection and session over a process-wide session factory; Close or Dispose
    /// must be called to release them.
    /// </summary>
    public class CPerSmtpDataAccessLayer : IPerSmtpDataAccessLayer, IDisposable
    {
        #region Constructor & Destructor
        public CPerSmtpDataAccessLayer()
        {
        }

        /// <summary>
        /// Releases nothing, so the connection and session are freed only through Close or Dispose.
        /// </summary>
        ~CPerSmtpDataAccessLayer()
        {
        }
        #endregion Constructor & Destructor

        #region Public Methods

        /// <summary>
        /// Creates the shared mutex if this process has not yet done so, then runs InitOnce.
        /// Returns false when the mutex wait fails, the session factory cannot be built, or any
        /// step throws.
        /// </summary>
        public bool Init(string dbPath)
        {
            _log.Info(">> Init()");

            bool response;
            // _bMutexCreated is the createdNew value from the Mutex constructor, so it stays false
            // when another process created the mutex first, and a later Init then opens the named
            // mutex again.
            if (!_bMutexCreated)
            {
                // The Everyone group gets full control so that processes under other accounts can
                // open and wait on the mutex; the Global\ prefix makes the name visible across
                // sessions.
                MutexSecurity msSecurity = new MutexSecurity();
                var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                msSecurity.AddAccessRule(new MutexAccessRule(sid, MutexRights.FullControl, AccessControlType.Allow));
                _mLock = new Mutex(false, @"Global\PerSmtpDAL", out _bMutexCreated, msSecurity);
            }
            response = InitOnce(dbPath); //Create Session Factory
            _log.Info("<< Init({0})", response.ToString());
            return response;
        }

        public void UpdateOnlySmtpServer(bool isSpecifiedServer)
        {
            // Does nothing unless Open has set up a connection.
            if (null != _conn)
            {
                using (DbCommand command = _conn.CreateCommand())
                {
                    DbParameter param = command.CreateParameter();
                    param.DbType = DbType.Int32;
                    param.ParameterName = "@enabled";
                    param.Value = isSpecifiedServer;
                    // Jet OLE DB binds "?" placeholders by position, so the single parameter fills
                    // it whatever its name. With no WHERE clause every row of [edt] receives the
                    // value.
                    command.CommandText = "UPDATE [edt] SET [notperimetersmtp] = ?;";
                    command.Parameters.Add(param);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Reads only the first row of [edt]; returns false when there is no row or no open
        /// connection.
        /// </summary>
        public bool GetNotPerimeterSmtp()
        {
            bool isSpecifiedServer = false;
            if (null != _conn)
            {
                using (DbCommand command = _conn.CreateCommand())
                {
                    command.CommandText = "SELECT [notperimetersmtp] FROM [edt]";
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            isSpecifiedServer = Convert.ToBoolean(reader["notperimetersmtp"]);
                        }
                    }
                }
            }

            return isSpecifiedServer;
        }

        /// <summary>
        /// Initializes the Data Access Layer
        /// </summary>
        /// <param name="dbPath">Database Path</param>
        /// <returns>True if successful. False otherwise.</returns>
        private static bool InitOnce(string dbPath)
        {
            bool response = true;
            bool lockTaken = false;
            try
            {
                // Waits up to 30000 ms. On failure it returns at once without touching static
                // state, and the finally block skips the release because the lock is not held.
                lockTaken = CHelper.WaitForMutex(_mLock, 30000);
                if (!lockTaken)
                {
                    _log.Error("Failed to aquire mutex after 30 seconds!!");
                    return false;
                }
                // The factory is built once per process. Later calls with a different dbPath keep
                // the first path and connection string.
                if (!_bInitOnce)
                {
                    //Create Db Path
                    dbPath = Path.Combine(dbPath, @"config.mdb");

                    _log.Info("DataAccessLayer - DBPath: " + dbPath);
                    // dbPath is a folder with config.mdb appended to it; for example "cfg" becomes
                    // "cfg\config.mdb".
                    _dbPath = dbPath;
                    _connStr = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + _dbPath;
                    _log.Info("DataAccessLayer - Connection String: " + _connStr);
                    JetDriverConfiguration jetConn = JetDriverConfiguration.Standard.ConnectionString(_connStr);
                    try
                    {
                        _sessionFactory = Fluently.Configure()
                            .Database(jetConn)
                            .Mappings(c => { c.FluentMappings.Add(typeof(PerimeterSmtpMap)); })
                            .ExposeConfiguration(c => { c.SetProperty("hbm2dll.keywords", "auto-quote"); })
                            .BuildSessionFactory();

                        // Set only after a successful build, so a failed build is tried again on
                        // the next Init.
                        _bInitOnce = true;
                    }
                    catch (Exception exc)
                    {
                        _log.Error("Error while creating session factory - Error Message: " + exc.Message);
                        _log.Error("Full Details: {0}", exc);
                        response = false;
                    }

                }
            }
            catch (Exception exc)
            {
                _log.Error("Error during first time initialization - Error Message: " + exc.Message);
                _log.Error("Full Details: {0}", exc);
                response = false;
            }
            finally
            {
                // Releases the mutex only if it was acquired, because ReleaseMutex on a mutex the
                // thread does not own throws.
                if (lockTaken)
                {
                    _mLock.ReleaseMutex();
                }
            }

            return response;
        }

        /// <summary>
        /// Cleanup after use
        /// </summary>
        private void CleanUp()
        {
            // The session is closed and disposed before the connection it was opened on. Both
            // fields are nulled so the next Open creates fresh ones.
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
                if (ConnectionState.Open == _conn.State)
                {
                    _conn.Close();
                }
                _conn.Dispose();
                _conn = null;
            }
        }

        /// <summary>
        /// Opens a session
        /// </summary>
        public virtual void Open()
        {
            // Built from the static _connStr, so Init must have succeeded in this process before
            // Open.
            if (null == _conn)
            {
                _conn = new JetDbConnection(_connStr);
            }
            if (_conn.State == ConnectionState.Closed)
            {
                try
                {
                    _conn.Open();
                }
                catch (Exception exc)
                {
                    // A failure to open is logged and swallowed. The session is still opened on
                    // this connection, so the error surfaces on the first query.
                    _log.Error("Error while trying to open connection without transaction. Connection string: " + _conn.ConnectionString);
                    _log.Error("Error Message: " + exc.Message);
                    _log.Error("Full Details: {0}", exc);
                }
            }
            if (null == _session || (!_session.IsOpen))
            {
                // The session runs on this instance's own connection, which is also what
                // UpdateOnlySmtpServer and GetNotPerimeterSmtp use.
                _session = _sessionFactory.OpenSession(_conn);
            }
        }

        /// <summary>
        /// Closes a Session
        /// </summary>
        public virtual void Close()
        {
            CleanUp();
        }

        /// <summary>
        /// Commits all changes made inside a transaction
        /// </summary>
        public virtual void Commit()
        {
            // Sends pending inserts, updates and deletes to the database. No transaction is begun
            // here, so flushed statements are not rolled back as a group.
            _session.Flush();
        }

        #endregion Public Methods

        #region Properties

        /// <summary>
        /// SessionFactory
        /// </summary>
        public ISessionFactory SessionFactory
        {
            get { return _sessionFactory; }
        }
        #endregion Properties

        #region IDisposable Members

        /// <summary>
        /// Disposes all resources associated with this object
        /// </summary>
        public void Dispose()
        {
            CleanUp();
        }
        #endregion IDisposable Members

        #region Methods

        /// <summary>
        /// Gets the Generic Repository wrapper for the data type <typeparamref name="T"/> 
        /// </summary>
        /// <returns>Repository Wrapper</returns>
        public IRepository<T> GetRepositoryFor<T>()
        {
            // The repository is bound to the current session, so it must be taken after Open and
            // used before Close.
            return new CRepository<T>(_session);
        }
        #endregion

        #region Private Members

        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.PerSmtpDAL");

        private NHibernate.ISession _session;
        private static ISessionFactory _sessionFactory = null;

        private static bool _bInitOnce = false;
        private static bool _bMutexCreated = false;
        private static Mutex _mLock = null;
        private NHibernate.JetDriver.JetDbConnection _conn;
        private static string _dbPath;
        private static string _connStr;

        #endregion Private Members
    }

    #endregion DAL
}
