// Stands in for SQL Server Compact's parameter: handed to SQLite at execution, SQL types (SqlDateTime…) as their values.
using System.Data.Common;
using System.Data.SqlTypes;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeParameter : DbParameter
    {
        private DbType? _dbType;

        public SqlCeParameter()
        {
        }

        public SqlCeParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public override DbType DbType
        {
            // An unset DbType reads as Object in this stub and is not inferred from Value, as SQL
            // Server Compact's parameter does; ToSqlite passes DbType on only when it was set.
            get { return _dbType ?? DbType.Object; }
            set { _dbType = value; }
        }

        /// <summary>Set by NHibernate for large text and binary values; SQLite stores them as they come.</summary>
        public SqlDbType SqlDbType { get; set; }

        public override ParameterDirection Direction { get; set; }

        public override bool IsNullable { get; set; }

        public override string ParameterName { get; set; }

        public override int Size { get; set; }

        public override string SourceColumn { get; set; }

        public override bool SourceColumnNullMapping { get; set; }

        public override DataRowVersion SourceVersion { get; set; }

        public override object Value { get; set; }

        public override void ResetDbType()
        {
            _dbType = null;
        }

        internal SqliteParameter ToSqlite()
        {
            object value = Value;
            var sqlValue = value as INullable;
            if (sqlValue != null)
                value = sqlValue.IsNull ? DBNull.Value : value.GetType().GetProperty("Value").GetValue(value, null);
            var parameter = new SqliteParameter(ParameterName, value ?? DBNull.Value);
            if (_dbType.HasValue)
                parameter.DbType = _dbType.Value;
            return parameter;
        }
    }
}
