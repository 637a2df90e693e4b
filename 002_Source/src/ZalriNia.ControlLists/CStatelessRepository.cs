/*
 * Offers the same queryable repository over an NHibernate IStatelessSession. Entities are neither
 * tracked nor cached, and each Insert, Update and Delete is sent to the database at once rather
 * than on a flush. The IQueryable members reuse one root query captured in the constructor, while
 * enumeration and All start new queries.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using NHibernate;
using System.Linq.Expressions;
using System.Linq;
using NHibernate.Linq;

namespace ZalriNia.ControlLists
{
    internal class CStatelessRepository<T> : IRepository<T>
    {
        IStatelessSession _session;

        readonly Expression _expression;
        readonly Type _elementType;
        readonly IQueryProvider _provider;

        public CStatelessRepository(IStatelessSession session)
        {
            _session = session;

            IQueryable<T> q = _session.Query<T>();

            _expression = q.Expression;
            _elementType = q.ElementType;
            _provider = q.Provider;
        }

        #region IEnumerable<T>
        public IEnumerator<T> GetEnumerator()
        {
            return _session.Query<T>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        #region IQueryable<T>
        Expression IQueryable.Expression
        {
            get { return _expression; }
        }

        Type IQueryable.ElementType
        {
            get { return _elementType; }
        }

        IQueryProvider IQueryable.Provider
        {
            get { return _provider; }
        }
        #endregion

        public T Get(object id)
        {
            return _session.Get<T>(id);
        }

        public T Get(Func<T, bool> predicate)
        {
            // Because the predicate is a delegate, every row of T is loaded and tested in memory;
            // no match yields default(T).
            return _session.Query<T>().Where(predicate).FirstOrDefault();
        }

        public IQueryable<T> All()
        {
            return _session.Query<T>();
        }

        public IQueryable<T> All(Func<T, bool> predicate)
        {
            return _session.Query<T>().Where(predicate).AsQueryable();
        }

        public T Insert(T entity)
        {
            _session.Insert(entity);
            return entity;
        }

        public void Update(T entity)
        {
            _session.Update(entity);
        }

        public void InsertOrUpdate(T entity)
        {
            // IStatelessSession has no SaveOrUpdate, so this always throws and callers must choose
            // Insert or Update themselves.
            throw new NotSupportedException();
        }

        public void Delete(T entity)
        {
            _session.Delete(entity);
        }
    }
}
