/*
 * A generic repository over one NHibernate session, which callers get from a data access layer.
 * Saves, updates and deletes are handed to that session, and the layer owning it commits or rolls
 * them back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using NHibernate;

namespace ZalriNia.Reporting
{
	class RepositoryImplementation<T> : IRepository<T>
	{
		private readonly ISession _session;
		private readonly IQueryable<T> _query;

		public RepositoryImplementation(ISession session)
		{
			_session = session;
			_query = _session.Query<T>();
		}

		public IEnumerator<T> GetEnumerator()
		{
			// Builds a new query for each enumeration, so every foreach reads the session's
			// current view.
			return _session.Query<T>().GetEnumerator();
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		Expression IQueryable.Expression
		{
			get { return _query.Expression; }
		}

		Type IQueryable.ElementType
		{
			get { return _query.ElementType; }
		}

		IQueryProvider IQueryable.Provider
		{
			get { return _query.Provider; }
		}
		public T Get(object id)
		{
			return _session.Get<T>(id);
		}
		public T Get(Func<T, bool> predicate)
		{
			// The predicate is a Func, not an expression tree, so it runs in memory over every T
			// the query loads.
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
			_session.Save(entity);
			return entity;
		}
		public void Update(T entity)
		{
			_session.Update(entity);
		}

		public void InsertOrUpdate(T entity)
		{
			_session.SaveOrUpdate(entity);
		}

		public void Delete(T entity)
		{
			_session.Delete(entity);
		}
	}
}
