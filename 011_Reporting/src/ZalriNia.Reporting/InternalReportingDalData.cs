/*
 * Builds a FluentNHibernate configuration that loads the fluent mappings found in the assembly
 * containing this class. It also sets NHibernate to auto-quote identifiers that are reserved
 * keywords. No database connection is set here.
 */
using System;
using System.Reflection;
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using FluentNHibernate.Mapping;
using NHibernate.Cfg;
using ZalriNia.Reporting.Model;

namespace ZalriNia.Reporting
{
    internal static class InternalReportingDalData
    {
        static Action<Configuration> sessionConfigurationTransform = null;

        #region Public Static Properties
        public static FluentConfiguration Configuration
        {
            // Each read builds a new configuration, so changes made to one do not reach later
            // reads.
            get { return InternalBuildConfiguration(); }
        }
        #endregion

        #region Private Static Methods
        static FluentConfiguration InternalBuildConfiguration()
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            return Fluently.Configure()
                .Mappings(c => c.FluentMappings.AddFromAssembly(executingAssembly))
                .ExposeConfiguration(
                    c => c.SetProperty("hbm2ddl.keywords", "auto-quote"));
        }
        #endregion
    }
}
