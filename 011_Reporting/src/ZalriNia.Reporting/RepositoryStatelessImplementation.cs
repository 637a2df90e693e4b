/*
 * Exposes one entity type of an NHibernate stateless session as a queryable repository. The
 * session's LINQ query for T supplies the expression, element type and provider, so LINQ operators
 * applied to the repository become NHibernate queries. Insert, Update and Delete go straight to
 * the session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Linq;
using System.Linq.Expressions;

namespace ZalriNia.Reporting
{
	class RepositoryStatelessImplementation<T> : IRepository<T>
	{
		private readonly IStatelessSession _session;
		private readonly Expression _expression;
		private readonly Type _elementType;
		private readonly IQueryProvider _provider;

		public RepositoryStatelessImplementation(IStatelessSession session)
		{
			_session = session;
			var query = _session.Query<T>();
			_expression = query.Expression;
			_elementType = query.ElementType;
			_provider = query.Provider;
		}

		/// <summary>
		/// Builds a new query on each call, so every enumeration reads the table again.
		/// </summary>
		public IEnumerator<T> GetEnumerator()
		{
			return _session.Query<T>().GetEnumerator();
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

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
		public T Get(object id)
		{
			return _session.Get<T>(id);
		}
		/// <summary>
		/// The predicate is a Func, not an Expression, so Enumerable.Where applies: rows of T are
		/// loaded and filtered in memory until the first match, or default if none.
		/// </summary>
		public T Get(Func<T, bool> predicate)
		{
			return _session.Query<T>().Where(predicate).FirstOrDefault();
		}

		public IQueryable<T> All()
		{
			return _session.Query<T>();
		}
		/// <summary>
		/// Filters in memory as Get(Func) does; AsQueryable only wraps the filtered sequence, so
		/// further operators on it also run in memory.
		/// </summary>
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
			throw new NotImplementedException();
		}

		public void Delete(T entity)
		{
			_session.Delete(entity);
		}

	}
}
