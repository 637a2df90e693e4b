/*
 * Declares a data access contract without Init or Open; work starts with OpenTransaction and ends
 * with Commit or Rollback.
 */
using System;

namespace ZalriNia.ControlLists
{
    public interface IDataAccessLayer: IDisposable
    {
        void OpenTransaction();
        void Commit();
        void Rollback();
        void Close();
        IRepository<T> GetRepositoryFor<T>();        
    }
}
