/*
 * Declares the disposable HTML sanitizer data access contract: path-based Init, Open, Commit,
 * Close and typed repositories.
 */
using System;

namespace ZalriNia.ControlLists.HtmlSanitizer
{
   public interface IHtmlSanitizerDataAccessLayer: IDisposable
   {
       bool Init(string dbPath);
       void Open();
       void Commit();
       void Close();
       IRepository<T> GetRepositoryFor<T>();
   }
}
