// Stands in for NHibernate.JetDriver's dialect: the engine underneath is SQLite, so NHibernate writes SQLite's SQL.
using NHibernate.Dialect;

namespace NHibernate.JetDriver
{
    public class JetDialect : SQLiteDialect
    {
    }
}
