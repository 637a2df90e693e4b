// Stands in for SQL Server Compact's parameter collection.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeParameterCollection : DbParameterCollection
    {
        private readonly List<SqlCeParameter> _parameters = new List<SqlCeParameter>();

        /// <summary>
        /// This stub offers only these two Add overloads, while SQL Server Compact's collection
        /// also has AddWithValue and Add by name with a type.
        /// </summary>
        public SqlCeParameter Add(SqlCeParameter value)
        {
            _parameters.Add(value);
            return value;
        }

        public override int Add(object value)
        {
            _parameters.Add((SqlCeParameter)value);
            return _parameters.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object value in values)
                Add(value);
        }

        public override void Clear()
        {
            _parameters.Clear();
        }

        public override bool Contains(object value)
        {
            return _parameters.Contains(value as SqlCeParameter);
        }

        public override bool Contains(string value)
        {
            return IndexOf(value) >= 0;
        }

        public override void CopyTo(Array array, int index)
        {
            ((ICollection)_parameters).CopyTo(array, index);
        }

        public override int Count
        {
            get { return _parameters.Count; }
        }

        public override IEnumerator GetEnumerator()
        {
            return _parameters.GetEnumerator();
        }

        protected override DbParameter GetParameter(int index)
        {
            return _parameters[index];
        }

        protected override DbParameter GetParameter(string parameterName)
        {
            return _parameters[IndexOf(parameterName)];
        }

        public override int IndexOf(object value)
        {
            return _parameters.IndexOf(value as SqlCeParameter);
        }

        public override int IndexOf(string parameterName)
        {
            return _parameters.FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
        }

        public override void Insert(int index, object value)
        {
            _parameters.Insert(index, (SqlCeParameter)value);
        }

        public override bool IsFixedSize
        {
            get { return false; }
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override bool IsSynchronized
        {
            get { return false; }
        }

        public override void Remove(object value)
        {
            _parameters.Remove((SqlCeParameter)value);
        }

        public override void RemoveAt(int index)
        {
            _parameters.RemoveAt(index);
        }

        public override void RemoveAt(string parameterName)
        {
            _parameters.RemoveAt(IndexOf(parameterName));
        }

        protected override void SetParameter(int index, DbParameter value)
        {
            _parameters[index] = (SqlCeParameter)value;
        }

        protected override void SetParameter(string parameterName, DbParameter value)
        {
            _parameters[IndexOf(parameterName)] = (SqlCeParameter)value;
        }

        public override object SyncRoot
        {
            get { return ((ICollection)_parameters).SyncRoot; }
        }
    }
}
