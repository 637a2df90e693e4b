/*
 * Wraps one NHibernate stateless session and hands out repositories that all share it. With only a
 * session factory, it opens the session itself and begins a transaction. With a given connection,
 * it opens the session on that connection and closes and disposes it in Dispose.
 */
using System.Data;
using ZalriNia.Reporting.Model;
using NHibernate;

namespace ZalriNia.Reporting
{
	internal class ReportingStatelessDataAccessLayer : IReportingDataAccessLayer
	{
		private readonly ISessionFactory _sessionFactory;
		private readonly IDbConnection _connection;
		private readonly IStatelessSession _session;
		private readonly ITransaction _transaction;

		public ReportingStatelessDataAccessLayer(ISessionFactory sessionFactory)
		{
			_connection = null;

			_sessionFactory = sessionFactory;
			_session = _sessionFactory.OpenStatelessSession();

			_transaction = _session.BeginTransaction();
		}
		public ReportingStatelessDataAccessLayer(ISessionFactory sessionFactory, IDbConnection connection)
		{
			_sessionFactory = sessionFactory;
			_connection = connection;
			_session = _sessionFactory.OpenStatelessSession((System.Data.Common.DbConnection)connection);
		}
		public ISessionFactory SessionFactory
		{
			get
			{
				return _sessionFactory;
			}
		}
		/// <summary>
		/// Commit and Rollback do nothing; a stateless session sends each Insert, Update and Delete
		/// to the database when it is called.
		/// </summary>
		public virtual void Rollback()
		{

		}
		public virtual void Commit()
		{

		}
		public virtual void Dispose()
		{
			if(_session.IsOpen) _session.Close();
			_session.Dispose();

			if (_connection != null)
			{
				_connection.Close();
				_connection.Dispose();
			}
		}

		public IRepository<T> GetRepositoryFor<T>()
		{
			return new RepositoryStatelessImplementation<T>(_session);
		}
	}
}
