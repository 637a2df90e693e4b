/*
 * Builds, once per process in the static constructor, the FluentNHibernate configuration listing
 * the entity mappings and NHibernate properties shared by every database. SessionFactories adds a
 * database connection to this object for each file path before building a factory.
 */
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using ZalriNia.ControlLists.AWL.Model;
using ZalriNia.ControlLists.GWL.Model;
using ZalriNia.ControlLists.GBL.Model;
using ZalriNia.ControlLists.Personal.Model;
using ZalriNia.Logger;


namespace ZalriNia.ControlLists
{
    public static class CFluentConfig
    {
        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.CFluentConfig");
        public static FluentConfiguration FluentConfig = null;
        private static object _lock = new object();

        static CFluentConfig()
        {
            _log.Info(">> CFluentConfig() ");
            lock (_lock)
            {
                // Release mode on_close holds a session's connection until that session is closed.
                FluentConfig = Fluently.Configure()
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
            _log.Info("<< CFluentConfig() ");
        }
    }
}
