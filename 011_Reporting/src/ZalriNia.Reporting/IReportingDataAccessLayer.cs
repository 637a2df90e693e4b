using System;
using NHibernate;

namespace ZalriNia.Reporting
{
    /// <summary>
    /// A unit of work on the reporting database
    /// </summary>
    public interface IReportingDataAccessLayer : IDisposable
    {
        ISessionFactory SessionFactory { get; }

        IRepository<T> GetRepositoryFor<T>();

        void Commit();

        void Rollback();
    }
}
