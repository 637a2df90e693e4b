/*
 * Holds one unit of database work: an open SQL Server Compact connection, a stateful or stateless
 * NHibernate session on it, and an optional transaction, all assigned from outside through public
 * fields. Commit, Rollback and OpenTransaction act on whichever session is set, and Dispose or
 * Close releases everything.
 */
using System;
using System.Data.SqlServerCe;
using System.Diagnostics;
using NHibernate;

namespace ZalriNia.ControlLists
{
    public class CDataAccessLayer : IDataAccessLayer
    {
        public ISession Session = null;
        public IStatelessSession StatelessSession = null;
        public ITransaction Transaction = null;
        public SqlCeConnection Connection = null; 
        
        public CDataAccessLayer()
        {
        }

        ~CDataAccessLayer()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Releases the transaction first, then the sessions, and the connection they run on last;
        /// an exception stops the remaining steps and is only written to Trace.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    if (Transaction != null)
                    {
                        Transaction.Dispose();
                    }
                    if (Session != null)
                    {
                        if (Session.IsOpen == true)
                        {
                            Session.Close();
                        }
                        Session.Dispose();
                    }

                    if (StatelessSession != null)
                    {
                        if (StatelessSession.IsOpen == true)
                        {
                            StatelessSession.Close();
                        }
                        StatelessSession.Dispose();
                    }

                    if (Connection != null)
                    {
                        if (System.Data.ConnectionState.Open == Connection.State)
                        {
                            Connection.Close();
                        }
                        Connection.Dispose();
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("CDataAccessLayer::Dispose() >> Exception >> " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Suppresses finalization after an explicit release so the finalizer does not run the
        /// release a second time.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// When both sessions are set the stateful one wins; with neither set, Transaction keeps
        /// its previous value.
        /// </summary>
        virtual public void OpenTransaction()
        {
            if (Session != null)
            {
                Transaction = Session.BeginTransaction();
            }
            else if (StatelessSession != null)
            {
                Transaction = StatelessSession.BeginTransaction();
            }
        }

        virtual public void Close()
        {
            this.Dispose();
        }

        virtual public void Rollback()
        {
            if (Transaction != null)
            {
                Transaction.Rollback();
            }
        }

        virtual public void Commit()
        {
            // Flush writes pending stateful changes before the commit; a stateless session has
            // nothing to flush.
            if (Session != null)
            {
                Session.Flush();
            }

            if (Transaction != null)
            {
                Transaction.Commit();
            }
        }

        /// <summary>
        /// Prefers the stateless session, the reverse of OpenTransaction; with neither set,
        /// CRepository receives a null Session.
        /// </summary>
        public IRepository<T> GetRepositoryFor<T>()
        {
            if (StatelessSession != null)
            {
                return new CStatelessRepository<T>(StatelessSession);
            }
            return new CRepository<T>(Session);
        }
    }
}
