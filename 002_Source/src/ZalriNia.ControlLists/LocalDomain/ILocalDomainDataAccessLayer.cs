/*
 * Declares a disposable data access contract that hands out repositories from two separate
 * sources, each through its own accessor.
 */
using System;

namespace ZalriNia.ControlLists.LocalDomain
{
   public interface ILocalDomainDataAccessLayer: IDisposable
   {
       bool Init(string dbPath);
       void Open();
       void Close();
       void Commit();
       IRepository<T> GetMERepositoryFor<T>();
       IRepository<T> GetMSECRepositoryFor<T>();
   }
}
