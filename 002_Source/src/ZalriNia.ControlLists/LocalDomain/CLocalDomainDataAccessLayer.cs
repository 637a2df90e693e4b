/*
 * Gives paired NHibernate access to two Jet databases that hold local domain lists, called me and
 * msec here. Each side has its own static path, connection string and session factory, and its own
 * per-instance connection and session. Init derives both file paths from one product folder and
 * builds both factories under a machine-wide named mutex. Open, Commit and CleanUp act on both
 * sides in the same order, me first, and callers pick a side through the matching repository
 * method.
 */
using System;
using System.Data;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using FluentNHibernate.Cfg.Db;
using ZalriNia.ControlLists.LocalDomain.Model;
using ZalriNia.Logger;
using NHibernate;
using FluentNHibernate.Cfg;
using NHibernate.JetDriver;

namespace ZalriNia.ControlLists.LocalDomain
{
    public class CLocalDomainDataAccessLayer : ILocalDomainDataAccessLayer
    {
        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.LclDomDAL");
        private static bool _bInitOnce = false;

        /// <summary>
        /// Holds createdNew from the Mutex constructor, as in the sanitizer layer, so it is true
        /// only when this process created the mutex.
        /// </summary>
        private static bool _bMutexCreated = false;
        private static Mutex _mLock = null;

        /// <summary>
        /// The me fields below cover the config.mdb side; the msec fields cover the avapicfg.mdb
        /// side.
        /// </summary>
        private ISession _meSession;
        private static string _meDbPath;
        private static string _meConnStr;
        private JetDbConnection _meConn;
        private static ISessionFactory _meSessionFactory = null;

        private ISession _msecSession;
        private static string _msecDbPath;
        private static string _msecConnStr;
        private JetDbConnection _msecConn;
        private static ISessionFactory _msecSessionFactory = null;

        public CLocalDomainDataAccessLayer()
        {

        }

        public bool Init(string dbPath)
        {
            _log.Info(">> Init()");

            bool bRetVal = true;

            if (!_bMutexCreated)
            {
                var securitySettings = new MutexSecurity();
                securitySettings.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow));
                // Uses its own mutex name, so it does not wait on the sanitizer layer's
                // initialization lock.
                _mLock = new Mutex(false, "Global\\LclDomDAL", out _bMutexCreated, securitySettings);
            }

            bRetVal = InitOnce(dbPath);

            _log.Info("<< Init({0})", bRetVal.ToString());
            return bRetVal;
        }

        public static bool InitOnce(string dbPath)
        {
            bool bRetVal = true;
            bool bLocked = false;
            try
            {
                // CHelper.WaitForMutex receives the same 30000 ms limit; a false result ends Init
                // with false before any path is set.
                if (!CHelper.WaitForMutex(_mLock, 30000))
                {
                    _log.Error("Failed to aquire mutex after 30 seconds!!");
                    return false;
                }
                bLocked = true;

                if (!_bInitOnce)
                {
                    // Lowercasing lets the folder words match in any case, so the stored paths and
                    // the logged product path are lowercase as well.
                    dbPath = dbPath.ToLowerInvariant();
                    // From an antispam folder, config.mdb sits in that folder and avapicfg.mdb
                    // sits in the data subfolder of the emailsecurity twin: c:\prog\antispam gives
                    // c:\prog\antispam\config.mdb and c:\prog\emailsecurity\data\avapicfg.mdb.
                    // Replace swaps every occurrence of the word, not only the folder name.
                    if (dbPath.Contains("antispam"))
                    {
                        _meDbPath = System.IO.Path.Combine(dbPath, "config.mdb");
                        _msecDbPath = System.IO.Path.Combine(dbPath.Replace("antispam", "emailsecurity"), "data", "avapicfg.mdb");
                    }
                    else if (dbPath.Contains("emailsecurity"))
                    {
                        // From an emailsecurity folder the mapping runs the other way.
                        // c:\prog\emailsecurity\data becomes c:\prog\antispam\data, then the last
                        // "data" is cut to leave c:\prog\antispam\, giving
                        // c:\prog\antispam\config.mdb and c:\prog\emailsecurity\data\avapicfg.mdb.
                        // LastIndexOf finds the last "data" anywhere in the string, and a path
                        // without it stays whole.
                        string mePath = dbPath.Replace("emailsecurity", "antispam");
                        int dataIdx = mePath.LastIndexOf("data", StringComparison.Ordinal);
                        if (dataIdx >= 0)
                        {
                            mePath = mePath.Remove(dataIdx, "data".Length);
                        }
                        _meDbPath = System.IO.Path.Combine(mePath, "config.mdb");
                        _msecDbPath = System.IO.Path.Combine(dbPath, "avapicfg.mdb");
                    }

                    // A path containing neither word assigns neither static path here, so they
                    // keep their earlier values, which are null on a first call.
                    _log.Info("Config path: ({0})", _meDbPath);
                    _log.Info("Avapicfg path: ({0})", _msecDbPath);
                    _log.Info("Product path: ({0})", dbPath);

                    _meConnStr = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + _meDbPath;
                    _msecConnStr = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + _msecDbPath;

                    var meCfg = JetDriverConfiguration.Standard.ConnectionString(_meConnStr);
                    var msecCfg = JetDriverConfiguration.Standard.ConnectionString(_msecConnStr);

                    try
                    {
                        // Each factory is built in its own try, so a failure on one side still
                        // lets the other side be built, while Init returns false.
                        _meSessionFactory = Fluently.Configure()
                                                    .Database(meCfg)
                                                    .Mappings(c => { c.FluentMappings.Add(typeof(MELocalDomainMap)); })
                                                    .ExposeConfiguration((c) =>
                                                                         {
                                                                             c.SetProperty("hbm2dll.keywords",
                                                                                           "auto-quote");
                                                                         })
                                                             .BuildSessionFactory();
                    }
                    catch (Exception e)
                    {
                        _log.Error("Error while creating ME session factory - Error Message: {0}", e.Message);
                        _log.Error("Full Error Details: {0}", e.ToString());
                        bRetVal = false;
                    }

                    try
                    {
                        _msecSessionFactory = Fluently.Configure()
                                                    .Database(msecCfg)
                                                    .Mappings(c => { c.FluentMappings.Add(typeof(MSECLocalDomainMap)); })
                                                    .ExposeConfiguration((c) =>
                                                                         {
                                                                             c.SetProperty("hbm2dll.keywords",
                                                                                           "auto-quote");
                                                                         })
                                                             .BuildSessionFactory();
                    }
                    catch (Exception e)
                    {
                        _log.Error("Error while creating MSEC session factory - Error Message: {0}", e.Message);
                        _log.Error("Full Error Details: {0}", e.ToString());
                        bRetVal = false;
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("Error during first time initialization - Error Message: {0}", e.Message);
                _log.Error("Full Error Details: {0}", e.ToString());
                bRetVal = false;
            }
            finally
            {
                if (bLocked)
                {
                    // Released only when the wait succeeded, because releasing an unowned mutex
                    // throws.
                    _mLock.ReleaseMutex();
                }
            }

            return bRetVal;
        }

        /// <summary>
        /// Releases the me session and connection, then the msec ones, closing the session before
        /// the connection on each side. It nulls them all so Open recreates them.
        /// </summary>
        private void CleanUp()
        {
            if (_meSession != null)
            {
                if (_meSession.IsOpen)
                {
                    _meSession.Close();
                }
                _meSession.Dispose();
                _meSession = null;
            }

            if (_meConn != null)
            {
                if (ConnectionState.Open == _meConn.State)
                {
                    _meConn.Close();
                }
                _meConn.Dispose();
                _meConn = null;
            }

            if (_msecSession != null)
            {
                if (_msecSession.IsOpen)
                {
                    _msecSession.Close();
                }
                _msecSession.Dispose();
                _msecSession = null;
            }

            if (_msecConn != null)
            {
                if (ConnectionState.Open == _msecConn.State)
                {
                    _msecConn.Close();
                }
                _msecConn.Dispose();
                _msecConn = null;
            }
        }

        /// <summary>
        /// Opens the me side first, then msec. A connection that fails to open is only logged, and
        /// its session is still opened on it. An exception from the me side leaves msec unopened.
        /// </summary>
        public virtual void Open()
        {
            if (_meConn == null)
            {
                _meConn = new JetDbConnection(_meConnStr);
            }
            if (ConnectionState.Closed == _meConn.State)
            {
                try
                {
                    _meConn.Open();
                }
                catch (Exception e)
                {
                    _log.Error("Error while trying to open me connection without transaction. Connection string: " + _meConn.ConnectionString);
                    _log.Error("Error Message: " + e.Message);
                    _log.Error("Full Details: {0}", e);
                }
            }
            if (_meSession == null || !_meSession.IsOpen)
            {
                _meSession = _meSessionFactory.OpenSession(_meConn);
            }

            if (_msecConn == null)
            {
                _msecConn = new JetDbConnection(_msecConnStr);
            }
            if (ConnectionState.Closed == _msecConn.State)
            {
                try
                {
                    _msecConn.Open();
                }
                catch (Exception e)
                {
                    _log.Error("Error while trying to open msec connection without transaction. Connection string: " + _msecConn.ConnectionString);
                    _log.Error("Error Message: " + e.Message);
                    _log.Error("Full Details: {0}", e);
                }
            }
            if (_msecSession == null || !_msecSession.IsOpen)
            {
                _msecSession = _msecSessionFactory.OpenSession(_msecConn);
            }
        }

        public virtual void Close()
        {
            CleanUp();
        }

        /// <summary>
        /// Flushes me before msec, so if the me flush throws, msec changes stay unflushed. No
        /// transaction spans the two databases.
        /// </summary>
        public virtual void Commit()
        {
            _meSession.Flush();
            _msecSession.Flush();
        }

        public ISessionFactory MESessionFactory
        {
            get { return _meSessionFactory; }
        }

        public ISessionFactory MSECSessionFactory
        {
            get { return _msecSessionFactory; }
        }

        public void Dispose()
        {
            CleanUp();
        }

        /// <summary>
        /// Wraps the current me session, so Open must run first; GetMSECRepositoryFor does the same
        /// for the msec session.
        /// </summary>
        public IRepository<T> GetMERepositoryFor<T>()
        {
            return new CRepository<T>(_meSession);
        }

        public IRepository<T> GetMSECRepositoryFor<T>()
        {
            return new CRepository<T>(_msecSession);
        }
    }
}
