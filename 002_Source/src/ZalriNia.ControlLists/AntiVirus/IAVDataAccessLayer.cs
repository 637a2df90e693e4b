/*
 * Declares the disposable data access contract that CVSL_DBHandler drives: Init once with a path,
 * then Open, repository work, Commit on writes and Close per operation.
 */
using System;

namespace ZalriNia.ControlLists.AntiVirus
{
   public interface IAVDataAccessLayer : IDisposable
   {
        bool Init(String dbPath);
        void Open();
        void Commit();
        void Close();
        void UpdateAutoUpdateInterval(String id, Int32 interval);
        Int32 GetAutoUpdateInterval(String id);
        IRepository<T> GetRepositoryFor<T>();
   }
}
