/*
 * Declares the disposable perimeter SMTP data access contract, which adds a boolean setting writer
 * and reader to the usual Init, Open, Commit, Close and repositories.
 */
using System;

namespace ZalriNia.ControlLists.PerimeterSmtp
{
   public interface IPerSmtpDataAccessLayer : IDisposable
   {
        bool Init(string dbPath);
        void Open();
        void Close();
        void Commit();
        void UpdateOnlySmtpServer(bool isSpecifiedServer);
        bool GetNotPerimeterSmtp();
        IRepository<T> GetRepositoryFor<T>();
   }
}
