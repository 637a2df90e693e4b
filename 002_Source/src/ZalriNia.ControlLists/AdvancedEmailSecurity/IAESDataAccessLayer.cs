/*
 * Declares a disposable data access contract with path-based Init, Open, Commit and Close, typed
 * repositories, and a per-id auto-update interval getter and setter.
 */
using System;

namespace ZalriNia.ControlLists.AdvancedEmailSecurity
{
    public interface IAESDataAccessLayer : IDisposable
    {
         bool Init(String dbPath);
         void Open();
         void Commit();
         void UpdateAutoUpdateInterval(String id, Int32 interval);
         Int32 GetAutoUpdateInterval(String id);
         void Close();
         IRepository<T> GetRepositoryFor<T>();
    }
}
