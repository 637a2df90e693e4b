/*
 * Builds one NHibernate session factory for a Jet database file and gives each instance its own
 * session on its own Jet connection. Init takes a machine-wide named mutex and runs InitOnce,
 * which builds the static factory once with the content-filtering class maps; later calls reuse
 * that factory and ignore their path. Callers then use Open, GetRepositoryFor, Commit and Close or
 * Dispose on one instance, in that order. The connection string and factory are static and shared
 * by every instance in the process, while the session and connection belong to the instance.
 */
using System;
using System.Data;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.IO;

using MEC.Configuration.Base;
using MEC.Sid;

using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using NHibernate;
using NHibernate.JetDriver;

using ZalriNia.Logger;

namespace ZalriNia.ControlLists.ContentFiltering
{
    public class CCntFltrDataAccessLayer : ICntFltrDataAccessLayer, IDisposable
    {
        /// <summary>
        /// Set only by the first successful InitOnce, and static, so every instance created later
        /// in the process uses the same file.
        /// </summary>
        private static string _dbPath;
        private static string _connStr;

        /// <summary>
        /// Opened on _conn by Open and dropped by CleanUp, so it is null before Open and after
        /// Close.
        /// </summary>
        private ISession _session;
        private JetDbConnection _conn;

        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.CntFltrDAL");

        private static ISessionFactory _sessionFactory = null;

        /// <summary>
        /// Stays false if building the factory throws, so the next Init tries the whole build
        /// again.
        /// </summary>
        private static bool _bInitOnce = false;
        /// <summary>
        /// Receives the out flag of the Mutex constructor, which is true only when that call
        /// created the named mutex; while it is false, each Init constructs _mLock again.
        /// </summary>
        private static bool _bMutexCreated = false;

        private static Mutex _mLock = null;

        public CCntFltrDataAccessLayer()
        {
        }

        /// <summary>
        /// Does no cleanup; the session and connection are released only through Close or Dispose.
        /// </summary>
        ~CCntFltrDataAccessLayer()
        {
        }

        public bool Init( String dbPath )
        {
            _log.Info( ">> Init()" );

            // Create global mutex
            if (!_bMutexCreated)
            {
                // Grants the World SID full control so processes under any account can open and
                // wait on the mutex; the Global\ prefix puts the name in the machine-wide
                // namespace instead of the caller's session.
                MutexSecurity ms = new MutexSecurity();
                ms.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow));
                _mLock = new Mutex(false, @"Global\CntFltrDAL", out _bMutexCreated, ms);
            }

            bool bRes = InitOnce(dbPath);

            _log.Info("<< Init({0})", bRes.ToString() );

            return bRes;
        }

        private static bool InitOnce(String dbPath)
        {
            bool bRes = true;
            bool bLocked = false;

            try
            {
                // Wait till the init operation is completed...
                if (!CHelper.WaitForMutex(_mLock, 30 * 1000))
                {
                    // The wait is 30 * 1000 ms, which is 30 seconds; on timeout nothing is set up,
                    // and false is returned before bLocked is set, so finally does not release a
                    // mutex that was never taken.
                    _log.Error("Failed to aquire mutex after 30 seconds!!");
                    return false;
                }
                // Lets finally release only a mutex actually held, because ReleaseMutex on a mutex
                // the thread does not own throws.
                bLocked = true;

                // Checked while the mutex is held, so only one caller builds the factory; any
                // later call returns true whatever its dbPath and leaves the stored path
                // unchanged.
                if (!_bInitOnce)
                {
                    // Example: dbPath "C:\Data" becomes "C:\Data\avapicfg.mdb", and the connection
                    // string becomes "Provider=Microsoft.Jet.OLEDB.4.0;Data
                    // Source=C:\Data\avapicfg.mdb". A null dbPath makes Path.Combine throw, which
                    // the outer catch turns into false.
                    dbPath = Path.Combine(dbPath, "avapicfg.mdb");
                    _log.Info("DataAccessLayer - DBPath: " + dbPath);

                    _dbPath = dbPath;
                    _connStr = @"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + _dbPath;
                    _log.Info("DataAccessLayer - Connection String: " + _connStr);

                    var configurer = JetDriverConfiguration.Standard.ConnectionString(_connStr);

                    try
                    {
                        _sessionFactory = Fluently.Configure()
                            .Database(configurer)
                            .Mappings(m =>
                            {
                                // Each entity used through this layer's repositories needs its map
                                // listed here; a type left out has no mapping in the built
                                // factory.
                                m.FluentMappings
                                    .Add(typeof (ZalriNia.ControlLists.ContentFiltering.ContentChecking.Model.ContentCheckingMap))
                                    .Add(typeof (ZalriNia.ControlLists.ContentFiltering.ContentChecking.Model.CCAttachmentMap))
                                    .Add(typeof (ZalriNia.ControlLists.ContentFiltering.ContentChecking.Model.CCBodyMap))
                                    .Add(typeof (ZalriNia.ControlLists.ContentFiltering.ContentChecking.Model.CCSubjectMap))

                                    .Add(typeof (ZalriNia.ControlLists.ContentFiltering.AttachmentFiltering.Model.AttachmentFilteringMap))
                                    .Add(typeof (ZalriNia.ControlLists.ContentFiltering.AttachmentFiltering.Model.AFAttachmentMap)) 
                                    
                                    .Add(typeof (ZalriNia.ControlLists.ContentFiltering.AdvancedFiltering.Model.AdvancedFilteringMap))

                                    .Add(typeof (ZalriNia.ControlLists.ContentFiltering.DecompressionEngine.Model.DecompressionEngineMap))
                                    .Add(typeof (ZalriNia.ControlLists.ContentFiltering.DecompressionEngine.Model.DEExclusionMap))

                                    .Add(typeof (ZalriNia.ControlLists.ContentFiltering.Model.RuleUsersMap))
                                    ;
                            })
                            .ExposeConfiguration(c =>
                            {
                                c.SetProperty("hbm2dll.keywords", "auto-quote");
                            })
                            .BuildSessionFactory();

                        // Set only after BuildSessionFactory returns, so a failed build leaves the
                        // flag false.
                        _bInitOnce = true;
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Error while creating session factory - Error Message: " + ex.Message);
                        _log.Error("Full Details: {0}", ex);

                        bRes = false;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error during first time initialization - Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex);

                bRes = false;
            }
            finally
            {
                if (bLocked)
                {
                    _mLock.ReleaseMutex();
                }
            }

            return bRes;
        }

        /// <summary>
        /// Closes and disposes the session before the connection it was opened on, then nulls both
        /// so a later Open builds new ones; a second call finds both null and does nothing.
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
        /// Init must succeed first, since _connStr and _sessionFactory are set only there. An
        /// existing connection and open session are reused; a failure to open the connection is
        /// logged and not rethrown, and the session is then opened on _conn in whatever state it is
        /// in.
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
                catch (Exception ex)
                {
                    _log.Error("Error while trying to open connection without transaction. Connection string: " + _conn.ConnectionString);
                    _log.Error("Error Message: " + ex.Message);
                    _log.Error("Full Details: {0}", ex);
                }
            }

            if (_session == null || !_session.IsOpen)
            {
                _session = _sessionFactory.OpenSession(_conn);
            }
        }

        public virtual void Close()
        {
            CleanUp();
        }

        /// <summary>
        /// Only flushes pending session changes to the database, and no transaction is started or
        /// committed here; Open must come first, because _session is null until then.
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
        /// Passes whatever _session holds at the moment of the call, which is null before Open and
        /// after Close.
        /// </summary>
        public IRepository<T> GetRepositoryFor<T>()
        {
            return new CRepository<T>(_session);
        }
    }
}
