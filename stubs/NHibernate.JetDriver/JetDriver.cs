// Stands in for NHibernate.JetDriver's driver: NHibernate's commands go to the Jet stand-in connection.
using System.Data.Common;
using NHibernate.Driver;

namespace NHibernate.JetDriver
{
    public class JetDriver : DriverBase
    {
        public override DbConnection CreateConnection()
        {
            return new JetDbConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new JetDbCommand();
        }

        public override bool UseNamedPrefixInSql
        {
            get { return true; }
        }

        public override bool UseNamedPrefixInParameter
        {
            get { return true; }
        }

        public override string NamedPrefix
        {
            get { return "@"; }
        }

        public override bool SupportsMultipleOpenReaders
        {
            get { return false; }
        }

        public override bool SupportsNullEnlistment
        {
            get { return false; }
        }
    }
}
