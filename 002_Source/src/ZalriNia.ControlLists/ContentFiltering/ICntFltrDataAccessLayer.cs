/*
 * Declares the disposable content filtering data access contract: path-based Init, Open, Commit,
 * Close and typed repositories.
 */
using System;

namespace ZalriNia.ControlLists.ContentFiltering
{
   public interface ICntFltrDataAccessLayer: IDisposable
   {
       bool Init(string dbPath);
       void Open();
       void Commit();
       void Close();
       IRepository<T> GetRepositoryFor<T>();
   }
}
