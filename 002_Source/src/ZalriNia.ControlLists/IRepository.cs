/*
 * Declares a generic repository that is itself IQueryable, so LINQ calls such as FirstOrDefault,
 * Where and ToList run on it directly, next to id lookup and write operations.
 */
using System;
using System.Linq;
using System.Linq.Expressions;


namespace ZalriNia.ControlLists
{
    public interface IRepository<T>: IQueryable<T>
    {
        T Get(Object id);
        T Get(Func<T, bool> predicate);
        IQueryable<T> All();
        IQueryable<T> All(Func<T, bool> predicate);
        T Insert(T entity);
        void Update(T entity);
        void InsertOrUpdate(T entity);
        void Delete(T entity);
    }
}
