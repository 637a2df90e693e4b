/*
 * Picks a reporting data-access factory by database kind: Firebird and Jet take a file name, and
 * SQL Server takes a connection string. Each call returns a new factory instance with that value
 * set.
 */
namespace ZalriNia.Reporting
{
    public static class ReportingDataAccessLayerFactory
    {

        public static IReportingDataAccessLayerFactory UsingFirebird(string filename)
        {
            return new FirebirdBasedReportingDalFactory {Filename = filename};
        }

        public static IReportingDataAccessLayerFactory UsingJet(string filename)
        {
            return new JetBasedReportingDalFactory {Filename = filename};
        }

        public static IReportingDataAccessLayerFactory UsingMsSql(string connectionString)
        {
            return new MsSqlBasedReportingDalFactory {ConnectionString = connectionString};
        }
    }
}
