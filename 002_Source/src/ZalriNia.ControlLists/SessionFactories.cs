/*
 * Caches one NHibernate session factory per database file path for the whole process, building
 * each from the shared CFluentConfig configuration on first request.
 */
using FluentNHibernate.Cfg.Db;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Tool.hbm2ddl;
using System;
using System.Collections.Concurrent;
using System.Runtime.Remoting.Lifetime;
using FluentNHibernate.Cfg;
using FluentNHibernate;
using ZalriNia.ControlLists.AWL.Model;
using ZalriNia.ControlLists.GWL.Model;
using ZalriNia.ControlLists.GBL.Model;
using ZalriNia.ControlLists.Personal.Model;
namespace ZalriNia.ControlLists
{
    public static class SessionFactories
    {
        private static ConcurrentDictionary<string, ISessionFactory> _dic = null;
        private static object _oLock = new object();

        static SessionFactories()
        {
            _dic = new ConcurrentDictionary<string, ISessionFactory>();
        }

        public static ISessionFactory GetFactory(string dbPath)
        {
            // Trimming and lowercasing make " C:\Data\X.sdf" and "c:\data\x.sdf" the same key, so
            // they share one factory.
            dbPath = dbPath.Trim().ToLowerInvariant();
            // Concurrent first requests may each run AddFactory, but only one result is stored and
            // every caller receives that one.
            return _dic.GetOrAdd(dbPath, path => AddFactory(path));
        }

        private static ISessionFactory AddFactory(string dbPath)
        {
            string newConnStr = "Data Source=" + dbPath + "; SSCE:Max Database Size=2048;SSCE:Default Lock Timeout=10000";
            var msCEConn = MsSqlCeConfiguration.Standard.ConnectionString(newConnStr);
            return CFluentConfig.FluentConfig.Database(msCEConn).BuildSessionFactory();
        }
    }
}
