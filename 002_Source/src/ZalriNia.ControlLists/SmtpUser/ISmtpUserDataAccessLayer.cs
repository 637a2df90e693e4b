/*
 * Declares a disposable data-access contract that is initialised from a database path and hands
 * out typed repositories.
 */
using System;
using ZalriNia.ControlLists.DataAccess;

namespace ZalriNia.ControlLists.SmtpUser
{
   public interface ISmtpUserDataAccessLayer : IDisposable
   {
       bool Init(string dbPath);
       void Open();
       void Close();
       void Commit();
       IRepository<T> GetRepositoryFor<T>();
   }
}
