/*
 * Builds an NHibernate session factory for a SQL Server Compact database file and hands out
 * CDataAccessLayer objects, each pairing a newly opened connection with a stateful or stateless
 * session. Init must run first. It derives the file path and connection string and fetches the
 * factory from SessionFactories. If that fails, it verifies and repairs the file, then tries once
 * more. OpenWithTransaction and OpenWithoutTransaction open a new connection on every call and
 * retry a failed open up to ten times. The caller owns the returned object and must dispose it.
 * SessionFactories caches the factory by path, so several instances using the same folder share
 * one factory.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using FluentNHibernate;
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using FluentNHibernate.Mapping;
using ZalriNia.ControlLists.AWL.Model;
using ZalriNia.ControlLists.GWL.Model;
using ZalriNia.ControlLists.GBL.Model;
using ZalriNia.ControlLists.Personal.Model;
using System.Data.SqlServerCe;
using NHibernate;
using NHibernate.Dialect;
using NHibernate.Cfg;
using NHibernate.Tool.hbm2ddl;
using System.Runtime.Remoting.Lifetime;
using FluentNHibernate.Automapping;
using ZalriNia.Logger;

namespace ZalriNia.ControlLists
{
    public class CDALFactory : IDisposable
    {
        public static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.DAL");

        // use this to create a session each time we need to use the database
        private ISessionFactory _sessionFactory;

        private static FluentConfiguration _fluentConfig = null;

        /// <summary>
        /// _dbPath and _connStr are set by Init. _connStr serves both the repair engine and every
        /// connection the Open methods create, while the factory gets its own connection string
        /// from SessionFactories.
        /// </summary>
        private string _dbPath;
        private string _connStr;

        /// <summary>
        /// Static, so Init calls on all instances are serialized, even though each instance keeps
        /// its own _sessionFactory.
        /// </summary>
        private static object _oLock = new object();


        static CDALFactory()
        {
            _fluentConfig = Fluently.Configure()
                .Mappings(c =>
                    c.FluentMappings
                        .Add<AutoWhitelistMap>()
                        .Add<GlobalWhitelistMap>()
                        .Add<GlobalBlacklistMap>()
                        .Add<PersonalBlacklistMap>()
                        .Add<PersonalWhitelistMap>()
                        .Add<EmailMap>()
                        .Add<UserMap>())
                .ExposeConfiguration(c => c.SetProperty("hbm2dll.keywords", "auto-quote"))
                .ExposeConfiguration(x => x.SetProperty("connection.release_mode", "on_close"));
        }

        public CDALFactory()
        {
        }

        ~CDALFactory()
        {
            CleanUp();
        }

        public bool Init(string dbPath)
        {
            _log.Info(">> Init()");
            // dbPath arrives as a folder: "C:\Data" becomes "C:\Data\ControlLists.sdf", and that
            // full file path is also the key SessionFactories caches under.
            dbPath = Path.Combine(dbPath, "ControlLists.sdf");
            _log.Info("DataAccessLayer - DBPath: " + dbPath);
            _dbPath = dbPath;
            // SQL Server Compact options: database size capped at 2048 MB and a lock wait of 20000
            // ms before a timeout.
            _connStr = "Data Source=" + _dbPath + "; Max Database Size=2048; Default Lock Timeout=20000; Max Buffer Size = 1024;";
            _log.Info("DataAccessLayer - Connection String: " + _connStr);

            var ret = true;
            lock (_oLock)
            {
                // If this instance already has a factory, Init only refreshes the path fields
                // above and returns true.
                if (_sessionFactory == null)
                {
                    try
                    {
                        // Building the factory can throw, for example on a damaged file; the
                        // handler below then gives the file one verify-and-repair pass.
                        _sessionFactory = SessionFactories.GetFactory(dbPath);
                    }
                    catch (Exception e)
                    {
                        _log.Warn("Error while creating session factory - Error Message: {0}", e.Message);
                        _log.Info("Will try to repair the database...");

                        try
                        {
                            //repair db
                            using (SqlCeEngine en = new SqlCeEngine(_connStr))
                            {
                                _log.Info("Verifying database...");
                                // Repair with RecoverCorruptedRows runs only when Verify reports a
                                // problem, but the second factory attempt below runs in either
                                // case.
                                if (en.Verify() == false)
                                {
                                    _log.Info("Verifying database...verification failed. Will repair database.");
                                    en.Repair(_connStr, RepairOption.RecoverCorruptedRows);
                                    _log.Info("Repair was successfull");
                                }
                                else
                                {
                                    _log.Info("Verifying database...verification successed, meaning db is not corrupted!");
                                }

                                _log.Info("Will try again to create session factory...");
                                // Second and last attempt; if it throws, Init returns false and
                                // _sessionFactory stays null, so every later open attempt fails
                                // until the retry limit rethrows.
                                _sessionFactory = SessionFactories.GetFactory(dbPath);
                                _log.Info("Will try again to create session factory...SUCCESS");
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.Error("Error while creating session factory - Error Message: {0}", e.Message);
                            _log.Error("Full Details: {0}", e);
                            ret = false;
                        }
                    }
                }
            }
            _log.Info("<< Init({0})", ret.ToString());
            return ret;
        }


        /// <summary>
        /// Opens a connection, a session on it and a transaction; stateless=true yields
        /// StatelessSession and Transaction set with Session null. A failed attempt is discarded
        /// and tried again at once, and the tenth failure rethrows.
        /// </summary>
        public CDataAccessLayer OpenWithTransaction(bool stateless = false)
        {
            _log.Info("CDALFactory::OpenWithTransaction({0}) >>", stateless);
            CDataAccessLayer dal = null;
            int nRetry = 0;
            do
            {
                try
                {
                    dal = new CDataAccessLayer();
                    dal.Connection = new SqlCeConnection(_connStr);
                    dal.Connection.Open();
                    if (stateless == true)
                    {
                        _log.Info("Opening stateless session ...");
                        dal.StatelessSession = _sessionFactory.OpenStatelessSession(dal.Connection);
                        dal.Transaction = dal.StatelessSession.BeginTransaction();
                    }
                    else
                    {
                        _log.Info("Opening stateful session ...");
                        dal.Session = _sessionFactory.OpenSession(dal.Connection);
                        dal.Transaction = dal.Session.BeginTransaction();
                    }
                }
                catch (Exception e)
                {
                    nRetry++;
                    if (nRetry >= 10)
                    {
                        _log.Error("Error while OpenWithTransaction(). Error Message: {0}", e.Message);
                        _log.Error("Full Error Details: {0}", e.ToString());
                        throw;
                    }
                    // Disposes whatever was opened before the failure, and resetting dal to null
                    // is what keeps the loop running.
                    if (dal != null)
                    {
                        dal.Dispose();
                        dal = null;
                    }
                }
            } while (dal == null);
            _log.Info("CDALFactory::OpenWithTransaction({0}) <<", stateless);
            return dal;
        }

        /// <summary>
        /// Same steps as OpenWithTransaction but Transaction stays null; the caller can start one
        /// later with CDataAccessLayer.OpenTransaction.
        /// </summary>
        public CDataAccessLayer OpenWithoutTransaction(bool stateless = false)
        {
            _log.Info("CDALFactory::OpenWithoutTransaction({0}) >>", stateless);
            CDataAccessLayer dal = null;
            int nRetry = 0;
            do
            {
                try
                {
                    dal = new CDataAccessLayer();
                    dal.Connection = new SqlCeConnection(_connStr);
                    dal.Connection.Open();
                    if (stateless == true)
                    {
                        _log.Info("Opening stateless session ...");
                        dal.StatelessSession = _sessionFactory.OpenStatelessSession(dal.Connection);
                    }
                    else
                    {
                        _log.Info("Opening stateful session ...");
                        dal.Session = _sessionFactory.OpenSession(dal.Connection);
                    }
                }
                catch (Exception e)
                {
                    nRetry++;
                    if (nRetry >= 10)
                    {
                        _log.Error("Error while OpenWithoutTransaction(). Error Message: {0}", e.Message);
                        _log.Error("Full Error Details: {0}", e.ToString());
                        throw;
                    }
                    if (dal != null)
                    {
                        dal.Dispose();
                        dal = null;
                    }
                }
            } while (dal == null);
            _log.Info("CDALFactory::OpenWithoutTransaction({0}) <<", stateless);
            return dal;
        }


        /// <summary>
        /// Only suppresses finalization; the factory stays in the SessionFactories cache and no
        /// connection is touched here.
        /// </summary>
        private void CleanUp()
        {
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Null until Init has succeeded on this instance.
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
    }
}
