/*
 * Declares two disposable data access contracts with identical members: path-based Init, Open,
 * Commit, Close and typed repositories. Neither one extends the other, so an implementation of one
 * cannot be passed where the other is expected.
 */
using System;
using ZalriNia.ControlLists.DataAccess;
using ZalriNia.Logger;
using MEC.Configuration.Base;

namespace ZalriNia.ControlLists.GeneralSettings
{
   public interface IAntSettDataAccessLayer : IDisposable
    {
        bool Init(string dbPath);
        void Open();
        void Commit();
        void Close();
        IRepository<T> GetRepositoryFor<T>();
    }

    public interface IGenSettDataAccessLayer : IDisposable
    {
        bool Init(string dbPath);
        void Open();
        void Commit();
        void Close();
        IRepository<T> GetRepositoryFor<T>();

    }
}
