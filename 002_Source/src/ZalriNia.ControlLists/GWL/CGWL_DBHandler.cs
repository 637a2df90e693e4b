using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;

using ZalriNia.ControlLists.Common;
using ZalriNia.Logger;

using MEC.Configuration.Base;
using MEC.Configuration.Base.ControlLists;

namespace ZalriNia.ControlLists.GWL
{
    /// <summary>
    /// Class used by clients to get/add global whitelist email.
    /// Whenever a new call is made to central DB, this is the interface
    /// to be used.
    /// </summary>
    [ClassInterface( ClassInterfaceType.None )]
    [ComVisible( true )]
    [Guid( "16941043-2248-4A58-94E7-3942D4692EDF" )]
    public class CGWL_DBHandler : IGWL_DBHandler, IDBHandler, IDisposable, IManagedDbHandler<GlobalWhitelist>
    {
        private static readonly ILoggerEx _log = LogManager.GetLogger( "ZalriNia.ControlLists.GWL" );
        private CDALFactory _dalFactory;
        private const string Star = "*";
        private const string Question = "?";
        /// <summary>
        /// Destructor
        /// </summary>
        ~CGWL_DBHandler()
        {
            // The finalizer and Dispose share CleanUp. After an explicit Dispose, SuppressFinalize
            // stops this path from running.
            CleanUp();
        }

        #region IDisposable Members

        /// <summary>
        /// Implements IDisposeable
        /// Releases unmanaged resources and performs other cleanup operations before the
        /// <see cref="CGWL_DBHandler"/> is reclaimed by garbage collection
        /// </summary>
        public void Dispose()
        {
            CleanUp();
        }

        /// <summary>
        /// Cleans up any managed or unmanaged resources, clears cached objects (if any)
        /// and also release database handles, so that no exceptions are thrown when dll is unloaded.
        /// </summary>
        public void CleanUp()
        {
            if( _dalFactory != null )
            {
                _dalFactory.Dispose();
                // Clearing the field makes later CleanUp calls skip the dispose, so the factory is
                // disposed at most once.
                _dalFactory = null;
            }
            GC.SuppressFinalize( this );
        }

        #endregion IDisposable Members

        /// <summary>
        /// Initializes the global whitelist module.
        /// </summary>
        /// <param name="dbPath">Complete path of database where data will be inserted/updated/selected
        /// The path can start like this: cft://<cft-name>; nts://<nt-name>; db://<server>:<port>; or can simply be
        /// a path for a local database.
        /// </param>
        /// <returns>Returns true on success, false on failure</returns>
        public bool Init( string dbPath )
        {
            // Every data method works through _dalFactory, so Init must run before any of them.
            _dalFactory = new CDALFactory();

            return _dalFactory.Init( dbPath );
        }

        /// <summary>
        /// Adds the entry into global whitelist
        /// </summary>
        /// <param name="email">email id to be whitelisted</param>
        /// <param name="type">type of email. Can be either From or To.</param>
        /// <param name="description">description</param>
        /// <returns>Returns true on success, otherwise false</returns>
        public bool AddOrUpdate( string email, int type, string description )
        {
            // Any int is cast to EmailType as is.
            return this.AddOrUpdate(new GlobalWhitelist(email,(EmailType)type,description));
        }
        public virtual bool AddOrUpdate(GlobalWhitelist gwlEntry)
        {
            WhiteListHelper.CheckNullArgument(gwlEntry, "gwlEntry");

            List<GlobalWhitelist> listEntries = new List<GlobalWhitelist>()
            {
                gwlEntry
            };

            return AddOrUpdate(listEntries);
        }
        public virtual bool AddOrUpdate(List<GlobalWhitelist> gwlEntries)
        {
            WhiteListHelper.CheckNullArgument(gwlEntries, "gwlEntries");
            WhiteListHelper.CheckNullDalFactory(_dalFactory);

            _log.Info(">> AddOrUpdate(Number of emails [{0}]", gwlEntries.Count);
            var success = true;
            //email address should stored in lower case
            gwlEntries = WhiteListHelper.GetProcessedEntries(gwlEntries);
            // This opens a stateful session without a transaction. OpenTransaction is called for
            // each entry, and Commit runs after every 1000 upserts.
            using (var gwlDal = _dalFactory.OpenWithoutTransaction(stateless: false))
            {
                WhiteListHelper.CheckNullArgument(gwlDal, "gwlDal");

                try
                {   
                    //start transaction
                    var gwlTable = gwlDal.GetRepositoryFor<GlobalWhitelist>();
                    WhiteListHelper.CheckNullArgument(gwlTable, "gwlTable");

                    // Only upserted entries are counted, and blank emails are skipped. With 2500
                    // valid entries, commits happen after 1000 and 2000, and the commit below
                    // writes the last 500.
                    int count = 0; // for each 1000 add a commit, to detect timeouts
                    foreach (var gwl in gwlEntries)
                    {
                        gwlDal.OpenTransaction();
                        if (String.IsNullOrWhiteSpace(gwl.Email))
                        {
                            _log.Debug("Warning: Entry is empty. Skipping.");
                            continue;
                        }

                        WhiteListHelper.UpsertEntry(gwlTable, gwl, _log);
                        if ((++count) % 1000 == 0) // first batch of entries will be cached, so commit
                        {
                            gwlDal.Commit();
                        }
                    }
                    if (count % 1000 != 0)// commit remaining part of list
                    {
                        gwlDal.Commit();
                    }
                }
                catch (Exception x)
                {
                    _log.Error("Failed to update database. Error Message: " + x.Message);
                    _log.Error("Full Details: {0}", x);
                    // Rollback reverts only the work done since the last Commit. Batches of 1000
                    // that were already committed stay written, even though false is returned.
                    if (gwlDal != null)
                        gwlDal.Rollback();
                    success = false;
                }
            }
            _log.Info("<< AddOrUpdate({0})", (success)? "TRUE" : "FALSE");
            return success;
        }

        public bool Add(IEnumerable<GlobalWhitelist> entries)
        {
            WhiteListHelper.CheckNullArgument(entries, "entries");
            WhiteListHelper.CheckNullDalFactory(_dalFactory);

            _log.Info(">> Add(Number of emails [{0}]", entries.Count());
            var success = true;
            //email address should stored in lower case
            entries = WhiteListHelper.GetProcessedEntries(entries);
            // Unlike AddOrUpdate, this opens a stateless session and writes through InsertEntry
            // instead of UpsertEntry.
            using (var gwlDal = _dalFactory.OpenWithoutTransaction(stateless: true))
            {
                WhiteListHelper.CheckNullArgument(gwlDal, "gwlDal");
                try
                {   
                    //start transaction
                    var gwlTable = gwlDal.GetRepositoryFor<GlobalWhitelist>();
                    WhiteListHelper.CheckNullArgument(gwlTable, "gwlTable");
                    int count = 0; // for each 1000 add a commit, to detect time outs
                    foreach (var gwlEntry in entries)
                    {
                        if (String.IsNullOrWhiteSpace(gwlEntry.Email))
                        {
                            _log.Debug("Warning: Entry is empty. Skipping.");
                            continue;
                        }

                        gwlDal.OpenTransaction();
                        // Only inserts that InsertEntry reports as done count toward the
                        // 1000-entry commit.
                        if (WhiteListHelper.InsertEntry(gwlTable, gwlEntry))
                        {
                            if ((++count) % 1000 == 0) // first batch of entries will be cached, so commit
                            {
                                gwlDal.Commit();
                            }
                        }
                    }
                    // The count > 0 check skips the final Commit when nothing was inserted.
                    if (count % 1000 != 0 && count > 0)// commit remaining part of list
                    {
                        gwlDal.Commit();
                    }
                    
                }
                catch (Exception x)
                {
                    _log.Error("Failed to update database: {0}", x);
                    // As in AddOrUpdate, only the rows since the last Commit are rolled back.
                    if (gwlDal != null)
                        gwlDal.Rollback();
                    success = false;
                }
            }
            _log.Info("<< Add({0})", success);
            return success;
        }

        /// <summary>
        /// Returns the status of the global whitelist enabled
        /// </summary>
        /// <returns>Enabled(true) or Disabled(false)</returns>
        public virtual bool GetIsGlobalWhitelistEnabled()
        {
            return WhiteListHelper.GetIsGlobalWhitelistEnabled(_log);
        }

        /// <summary>
        /// Sets the flag to enable( true) or disable(false) the global whitelist
        /// Enabling the whitelist will enforce whitelisting of emails based on the whitelist
        /// Disabling the whitelist will plainly stop whitelisting of emails. Since whitelist
        /// is enforced prior to any other checks hence disabling may result into unsolicited mails
        /// such as spam or virus emails getting delivered.
        /// Default is disabled
        /// </summary>
        /// <param name="isWhitelistEnabled">true/false</param>
        /// <returns>Returns true on success, otherwise false</returns>
        public virtual bool Update(bool isWhitelistEnabled)
        {
            return WhiteListHelper.Update(isWhitelistEnabled, _log);
        }

        /// <summary>
        /// Deletes the entry from global whitelist
        /// </summary>
        /// <param name="gwlEntry">entry to be deleted</param>
        /// <returns>Returns true on success, otherwise false</returns>
        public virtual bool Delete(GlobalWhitelist gwlEntry)
        {
            WhiteListHelper.CheckNullArgument(gwlEntry, "gwlEntry");

            List<GlobalWhitelist> listEntries = new List<GlobalWhitelist>()
            {
                gwlEntry
            };

            return Delete(listEntries);
        }
        public virtual bool Delete(List<GlobalWhitelist> gwlEntries)
        {
            WhiteListHelper.CheckNullArgument(gwlEntries, "gwlEntries");
            WhiteListHelper.CheckNullDalFactory(_dalFactory);

            _log.Info(">> Delete(Number of Entries [{0}]]", gwlEntries.Count);
            var success = true;
            //email address should stored in lower case
            gwlEntries = gwlEntries.Select(x => new GlobalWhitelist(x.Email.ToLowerInvariant(), (EmailType)x.Type, x.Description))
                                   .ToList();
            // The whole list is deleted in one transaction with a single Commit, so a failure
            // rolls back every deletion in it.
            using (var gwlDal = _dalFactory.OpenWithTransaction(stateless: false))
            {
                try
                {   
                    //start transaction
                    var gwlTable = gwlDal.GetRepositoryFor<GlobalWhitelist>();
                    WhiteListHelper.CheckNullArgument(gwlTable, "gwlTable");
                    foreach (var gwlEntry in gwlEntries)
                    {
                        var type = (EmailType)gwlEntry.Type;
                        // A row must match on both email and type. Entries with no matching row
                        // are skipped without error.
                        var entryToDelete = gwlTable.FirstOrDefault(x => x.Email.Equals(gwlEntry.Email) && x.Type == (int)type);
                        if (entryToDelete != null)
                            gwlTable.Delete(entryToDelete);
                    }
                    gwlDal.Commit();// remaining part of the list will be committed.
                }
                catch (Exception x)
                {
                    _log.Error("Failed to delete from database. Error Message: " + x.Message);
                    _log.Error("Full Details: {0}", x);
                    if (gwlDal != null)
                        gwlDal.Rollback();
                    success = false;
                }
            }
            _log.Info("<< Delete({0})", (success) ? "TRUE" : "FALSE");
            return success;
        }

        /// <summary>
        /// Gets all the emails from global whitelist.
        /// </summary>
        /// <returns>List of all whitelisted emails</returns>
        public List<GlobalWhitelist> GetAllGlobalWhitelist()
        {
            return WhiteListHelper.GetAllGlobalWhitelist(_dalFactory, _log);
        }

        /// <summary>
        /// Gets entries from global whitelist sorted by email and based on the pagesize and current pagenumber.
        /// It also provides total dataset count
        /// </summary>
        /// <param name="searchText">Matching text. If empty matches all</param>
        /// <param name="pageNumber">current page number</param>
        /// <param name="pageSize">size of the results. Entries retrieved is equal to the pageSize</param>
        /// <param name="totalRecords">total matching entries in database</param>
        /// <returns>list of emails, each email entry is in the format of abc@xyz.com where abc can conatin wildcards * or ?</returns>
        public List<GlobalWhitelist> GetGlobalWhitelist(string searchText, int pageNumber, int pageSize, out int totalRecords)
        {
            WhiteListHelper.CheckNullDalFactory(_dalFactory);

            _log.Info(">> GetGlobalWhitelist(Search Text [{0}] Page Number [{1}] Page Size [{2}] )", searchText, pageNumber, pageSize);
            var allEntries = new List<GlobalWhitelist>();
            totalRecords = 0;
            using (var gwlDal = _dalFactory.OpenWithoutTransaction())
            {
                WhiteListHelper.CheckNullArgument(gwlDal, "gwlDal");

                try
                {
                    var gwlTable = gwlDal.GetRepositoryFor<GlobalWhitelist>();
                    WhiteListHelper.CheckNullArgument(gwlTable, "gwlTable");

                    // This table count is kept only if the query below throws. Otherwise it is
                    // replaced by the filtered count.
                    totalRecords = gwlTable.Count();
                    
                    // Had to do it in 2 steps because using nested query caused an OutOfMemory error in JET driver
                    // take a multiple of pagesize first, filter it. It will result in at least pagesize number of rows
                    // if enough number of search results are found.
                    if (string.IsNullOrWhiteSpace(searchText))
                        allEntries = gwlTable.OrderBy(email => email.Email)
                                            .Select(email => new GlobalWhitelist(email.Email, (EmailType)email.Type, email.Description))
                                            .ToList();
                    else
                        allEntries = gwlTable.Where(email => email.Email.Contains(searchText))
                                            .OrderBy(email => email.Email)
                                            .Select(email => new GlobalWhitelist(email.Email, (EmailType)email.Type, email.Description))
                                            .ToList();

                    // totalRecords is the number of matching entries, not the table size.
                    totalRecords = allEntries.Count;
                    // pageSize = 30
                    // current page = 1 .. MAX_VALUE
                    allEntries = allEntries.Take((pageNumber * pageSize))
                                         .ToList();

                    // Math.Max keeps the removal count from going negative. Math.Min keeps it
                    // within the list, so a page past the end comes back empty.
                    allEntries.RemoveRange(0, Math.Min(allEntries.Count, Math.Max(0, (pageNumber - 1) * pageSize)));
                }
                catch (Exception x)
                {
                    // Errors are logged, not thrown. The caller gets whatever allEntries and
                    // totalRecords held when the failure happened.
                    _log.Error("Failed to search for emails. Error Message: " + x.Message);
                    _log.Error("Full Details: {0}", x);
                }
            }

            _log.Info("<< GetGlobalWhitelist(Returning {0} emails)", allEntries.Count);
            return allEntries;
        }
        public int GetGlobalWhitelistTotal()
        {
            return WhiteListHelper.GetGlobalWhitelistTotal(_dalFactory,_log);
        }
        public List<GlobalWhitelist> GetGlobalWhitelist(int pageNumber, int pageSize)
        {
            return WhiteListHelper.GetGlobalWhitelist(pageNumber, pageSize, _dalFactory, _log);
        }
        /// <summary>
        /// This returns the entries whose email contains * or ?. There is no try/catch here, so
        /// database errors reach the caller.
        /// </summary>
        public void GetWildcardEntries(out WildcardEntry[] entries, out int count)
        {
            WhiteListHelper.CheckNullDalFactory(_dalFactory);
            using (var gwlDal = _dalFactory.OpenWithoutTransaction())
            {
                WhiteListHelper.CheckNullArgument(gwlDal, "gwlDal");

                var gwlTable = gwlDal.GetRepositoryFor<GlobalWhitelist>();
                WhiteListHelper.CheckNullArgument(gwlTable, "gwlTable");

                var temp = gwlTable.Where(x => x.Email.Contains(Star) || x.Email.Contains(Question))
                                   .Select(x => new
                                   {
                                       Email = x.Email,
                                       Type = x.Type
                                   })
                                   .ToArray();
                // The query is projected to an anonymous type and materialised first, so
                // WildcardEntry objects are built in memory rather than inside the query.
                entries = temp.Select(x => new WildcardEntry(){ Email = x.Email, Type = x.Type })
                              .ToArray();
                count = entries.Length;
            }
        }
        #region IDBHandler Members

        /// <summary>
        /// This function is just for backwards compatibility.
        /// In case of Remoting/Multi DB Handler, this function 
        /// is used to intialize Remoting Configuration.
        /// 
        /// Hence in either cases this is a dummy function here.
        /// </summary>
        public void Open()
        {
            return;
        }

        /// <summary>
        /// Check whetehr emails pairs are whitelisted in GlobalWhitelist
        /// </summary>
        /// <param name="emailList">list of email addresses</param>
        /// <param name="typeList">list of wl email type. Can be email to or from</param>
        /// <returns>List of Boolean array , True signifies email pair is whitelsited and vice-versa</returns>
        public bool AreEmailsWhitelisted(string[] emailList, int[] typeList)
        {
            return WhiteListHelper.AreEmailsWhitelisted(emailList,typeList,_dalFactory,_log);
        }
        /// <summary>
        /// This function is just for backwards compatibility. In case of Remoting or
        /// Multi DB Handler, this function is used to cleanup Remoting Configuration.
        /// 
        /// Hence in either cases this is a dummy function here.
        /// </summary>
        public void Close()
        {
            return;
        }


        #endregion IDBHandler Members
    }
}
