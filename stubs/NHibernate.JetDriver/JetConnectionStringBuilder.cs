// Stands in for System.Data.OleDb.OleDbConnectionStringBuilder, which Mono does not implement: a Jet OLE DB connection string.
using System.Data.Common;

namespace NHibernate.JetDriver
{
    public class JetConnectionStringBuilder : DbConnectionStringBuilder
    {
        public JetConnectionStringBuilder()
        {
        }

        public JetConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string Provider
        {
            get { return Get("Provider"); }
            set { this["Provider"] = value; }
        }

        public string DataSource
        {
            get { return Get("Data Source"); }
            set { this["Data Source"] = value; }
        }

        private string Get(string keyword)
        {
            object value;
            return TryGetValue(keyword, out value) ? (string)value : string.Empty;
        }
    }
}
