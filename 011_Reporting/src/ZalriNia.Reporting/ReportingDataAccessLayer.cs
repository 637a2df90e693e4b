using System.Data.Common;
using NHibernate;

namespace ZalriNia.Reporting
{
	/// <summary>
	/// Unit of work over a session on the given connection; each Commit or Rollback ends the transaction and begins the next
	/// </summary>
	internal class ReportingDataAccessLayer : IReportingDataAccessLayer
	{
		private readonly ISessionFactory _sessionFactory;
		private readonly DbConnection _connection;
		private readonly ISession _session;
		private ITransaction _transaction;

		public ReportingDataAccessLayer(ISessionFactory sessionFactory, DbConnection connection)
		{
			_sessionFactory = sessionFactory;
			_connection = connection;
			_session = _sessionFactory.WithOptions().Connection(connection).OpenSession();
			_transaction = _session.BeginTransaction();
		}

		public ISessionFactory SessionFactory
		{
			get { return _sessionFactory; }
		}

		public virtual void Commit()
		{
			try
			{
				_transaction.Commit();
			}
			catch
			{
				// the work of the failed transaction is gone from the database: drop it from the session as well
				_session.Clear();
				throw;
			}
			finally
			{
				_transaction.Dispose();
				_transaction = _session.BeginTransaction();
			}
		}

		public virtual void Rollback()
		{
			_transaction.Rollback();
			_transaction.Dispose();
			_session.Clear();
			_transaction = _session.BeginTransaction();
		}

		public virtual void Dispose()
		{
			_transaction.Dispose();
			if (_session.IsOpen) _session.Close();
			_session.Dispose();

			_connection.Close();
			_connection.Dispose();
		}

		public IRepository<T> GetRepositoryFor<T>()
		{
			return new RepositoryImplementation<T>(_session);
		}
	}
}
