/*
 * Keeps a global email blacklist in a database reached through a CDALFactory, and exposes it to
 * COM through the IGBL_DBHandler interface. Init must run first to create the factory. Add,
 * AddOrUpdate, Delete and the count, full-list and wildcard reads call CheckNullDalFactory before
 * opening a transaction from it. Add inserts only entries not yet stored and AddOrUpdate upserts
 * every entry, both committing in batches of 1,000, while Delete removes matches and commits once.
 * The single-entry overloads wrap their entry in a list and reuse the list versions, and paging,
 * search, the enabled flag and blacklist checks are handed to BlackListHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ZalriNia.ControlLists.Common;
using ZalriNia.Logger;
using MEC.Configuration.Base;
using MEC.Configuration.Base.ControlLists;

namespace ZalriNia.ControlLists.GBL
{
    /// <summary>
    /// With ClassInterfaceType.None no class interface is generated, so COM clients reach this
    /// object only through the interfaces it implements.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("04E5BFB1-AC9F-499D-A548-BA76F2067FFD")]
    public class CGBL_DBHandler : IGBL_DBHandler, IDisposable
    {
        #region IGBL_DBHandler - Constructor/Destructor

        /// <summary>
        /// Static, so one logger is shared by every instance.
        /// </summary>
        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.GBL");
        /// <summary>
        /// Stays null until Init runs, and CleanUp sets it back to null after disposing it.
        /// </summary>
        private CDALFactory _dalFactory = null;
        /// <summary>
        /// Email patterns containing this or Question are what GetWildcardEntries returns.
        /// </summary>
        private const string Star = "*";
        private const string Question = "?";
      
        /// <summary>
        /// Runs CleanUp when the object is collected without Dispose having been called.
        /// </summary>
        ~CGBL_DBHandler()
        {
            CleanUp();
        }

        public void Dispose()
        {
            CleanUp();
        }

        /// <summary>
        /// Calling this again is harmless because the factory is nulled after its first disposal.
        /// SuppressFinalize then stops the finalizer from repeating the work.
        /// </summary>
        public void CleanUp()
        {
            if (_dalFactory != null)
            {
                _dalFactory.Dispose();
                _dalFactory = null;
            }
            GC.SuppressFinalize(this);
        }

        #endregion

        #region IGBL_DBHandler

        /// <summary>
        /// Each call creates a new factory and returns whatever its Init reports. Callers should
        /// check that result before using other methods.
        /// </summary>
        public bool Init(String dbPath)
        {
            _dalFactory = new CDALFactory();
            return _dalFactory.Init(dbPath);
        }

        public virtual bool Add(IEnumerable<GlobalBlacklist> entries)
        {
            BlackListHelper.CheckNullArgument(entries, "entries");
            BlackListHelper.CheckNullDalFactory(_dalFactory);

            _log.Info(">> Add(Number of Emails [{0}])", entries.Count());

            var retval = true;

            // The count logged above is for the list as passed in, but the loop below works on the
            // list the helper returns.
            entries = BlackListHelper.GetEntryList(entries);

            using (var txn = _dalFactory.OpenWithoutTransaction(true))
            {
                try
                {
                    if (txn != null)
                    {
                        var repo = txn.GetRepositoryFor<GlobalBlacklist>();

                        // Counts only entries that were actually inserted, so entries already in
                        // the table do not move the batch boundary.
                        var i = 0;

                        foreach (var entry in entries)
                        {
                            txn.OpenTransaction();

                            var existingBlacklistEntry = BlackListHelper.GetExistingEntry(repo, entry);
                            if (existingBlacklistEntry == null)
                            {
                                BlackListHelper.InsertGlobalBlacklist(repo, entry);
                                
                                // Pre-increment means the first commit comes after the 1,000th
                                // insert, not the 999th.
                                if (++i %1000 == 0)
                                {
                                    //commit database (merge) changes to disk every 1,000 records
                                    txn.Commit();
                                }
                            }
                        }
                        // Commits the last partial batch. With 2,500 inserts the loop commits at
                        // 1,000 and 2,000, and 2,500 % 1000 = 500 triggers this commit. With
                        // exactly 2,000 inserts or none at all, nothing is left to commit.
                        if (i % 1000 != 0 && i > 0)
                        {
                            //commit database (merge) changes to disk
                            txn.Commit();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception stops the loop, so the entries after the failing one are never
                    // attempted. The method then reports false instead of throwing.
                    _log.Error("Failed to update database: {0}", ex);
                    if (txn != null) txn.Rollback();
                    retval = false;
                }
            }

            _log.Info("<< Add({0})", retval);
            return retval;
        }

        public bool AddOrUpdate(string email, int type, string description)
        {
            // The int is cast to EmailType without a range check.
            return AddOrUpdate(new GlobalBlacklist(email, (EmailType)type, description));
        }

        public virtual bool AddOrUpdate(GlobalBlacklist gblEntry)
        {
            BlackListHelper.CheckNullArgument(gblEntry, "gblEntry");
            var entries = new List<GlobalBlacklist>() { gblEntry };
            return AddOrUpdate(entries);
        }

        /// <summary>
        /// Unlike Add, this writes every entry whether or not it already exists, because UpsertGbl
        /// decides between insert and update.
        /// </summary>
        public virtual bool AddOrUpdate(List<GlobalBlacklist> gblEntries)
        {
            BlackListHelper.CheckNullArgument(gblEntries, "gblEntries");
            BlackListHelper.CheckNullDalFactory(_dalFactory);

            _log.Info(">> AddOrUpdate(Number of Emails [{0}])", gblEntries.Count);

            bool retval = true;

            gblEntries = BlackListHelper.GetEntryList(gblEntries);
            
            using (var txn = _dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    if (txn != null)
                    {
                        var repo = txn.GetRepositoryFor<GlobalBlacklist>();
                        // Counts every entry, not just the ones written, so the commits line up
                        // with list positions.
                        int i = 0;           
                        foreach (var entry in gblEntries)
                        {
                            txn.OpenTransaction();
                            
                            if (repo != null)
                            {
                                BlackListHelper.UpsertGbl(repo, entry, _log);
                            }
                            
                            // With 1,500 entries this commits at the 1,000th entry and then at the
                            // 1,500th, through the branch that matches the list's last position.
                            // Count is read from the list the helper returned.
                            if (++i % 1000 == 0)
                            {
                                // Commit
                                txn.Commit();
                            }
                            else if (i == gblEntries.Count)
                            {
                                txn.Commit();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Failed to update database. Error Message: " + ex.Message);
                    _log.Error("Full Details: {0}", ex);

                    if (txn != null) txn.Rollback();
                    retval = false;
                }
            }

            _log.Info("<< AddOrUpdate({0})", retval ? "TRUE" : "FALSE");
            return retval;
        }

        public virtual bool GetIsGlobalBlocklistEnabled()
        {
            return BlackListHelper.GetIsGlobalBlocklistEnabled(_log);
        }

        public virtual bool Update(bool isBlocklistEnabled)
        {
            return BlackListHelper.Update(isBlocklistEnabled, _log);
        }

        public virtual bool Delete(GlobalBlacklist gblEntry)
        {
            BlackListHelper.CheckNullArgument(gblEntry, "gblEntry");
            var entries = new List<GlobalBlacklist>() { gblEntry };
            return Delete(entries);
        }

        public virtual bool Delete(List<GlobalBlacklist> gblEntries)
        {
            BlackListHelper.CheckNullArgument(gblEntries, "gblEntries");
            BlackListHelper.CheckNullDalFactory(_dalFactory);

            _log.Info(">> Delete(Email Entries [{0}])", gblEntries.Count); 
            
            bool bRetVal = true;
      
            // Emails are lowercased before lookup so that matching does not depend on the case the
            // caller used. Type and Description are copied over unchanged.
            gblEntries = gblEntries.Select(x => new GlobalBlacklist(x.Email.ToLowerInvariant(), (EmailType)x.Type,x.Description)).ToList();

            // Unlike Add and AddOrUpdate, one transaction covers every deletion, with a single
            // commit after the loop.
            using (var txn = _dalFactory.OpenWithTransaction(false))
            {
                try
                {
                    var entryRepo = txn.GetRepositoryFor<GlobalBlacklist>();

                    foreach (GlobalBlacklist entry in gblEntries)
                    {
                        GlobalBlacklist existingBlacklistEntry = BlackListHelper.GetExistingEntry(entryRepo, entry);
                        // Entries that are not found are skipped silently and do not make the
                        // result false.
                        if (existingBlacklistEntry != null)
                        {
                            entryRepo.Delete(existingBlacklistEntry);
                        }
                    }

                    txn.Commit();               
                }
                catch (Exception ex)
                {
                    _log.Error("Failed to delete from database. Error Message: " + ex.Message);
                    _log.Error("Full Details: {0}", ex);

                    txn.Rollback();
                    bRetVal = false;
                }
            }
            _log.Info("<< Delete({0})", bRetVal ? "TRUE" : "FALSE");
            return bRetVal;
        }
        
        public List<GlobalBlacklist> GetAllGlobalBlacklist()
        {
            BlackListHelper.CheckNullDalFactory(_dalFactory);

            _log.Info(">> GetAllGlobalBlacklist()");
            
            List<GlobalBlacklist> list = BlackListHelper.GetGlobalBlacklist(_dalFactory, _log);
            _log.Info("<< GetAllGlobalBlacklist(Returning {0} emails)", list.Count);
            
            return list;
        }

        public List<GlobalBlacklist> GetGlobalBlacklist(string searchText, int pageNumber, int pageSize,out int totalRecords)
        {
            return BlackListHelper.GetGlobalBlacklist(searchText, pageNumber, pageSize, out totalRecords, _dalFactory, _log);
        }

        public int GetGlobalBlacklistTotal()
        {
            BlackListHelper.CheckNullDalFactory(_dalFactory);

            _log.Info(">> GetGlobalBlacklistTotal()");
            var count = 0;
            // On a null transaction or an exception the method returns 0, so a result of 0 can
            // also mean the count failed.
            using (var txn = _dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    if (txn != null)
                    {
                        count = txn.GetRepositoryFor<GlobalBlacklist>().Count();
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Error while retrieving global blacklist total. Error Message: {0}", ex.Message);
                    _log.Error("Full Details: {0}", ex.ToString());
                }
            }
            _log.Info("Global Blacklist Count [{0}]", count);
            _log.Info("<< GetGlobalBlacklistTotal()");
            return count;
        }

        public List<GlobalBlacklist> GetGlobalBlacklist(int pageNumber, int pageSize)
        {
            _log.Info(">> GetAllGlobalBlacklist(Page Number [{0}] Page Size [{1}] )", pageNumber, pageSize);
            List<GlobalBlacklist> list = BlackListHelper.GetGlobalBlacklist(_dalFactory,pageNumber,pageSize, _log);
            _log.Info("<< GetAllGlobalBlacklist(Returning {0} emails)", list.Count);
            return list;
        }

        public void Open()
        {
        }

        public void Close()
        {
        }

        public bool AreEmailsBlacklisted(string[] emailList, int[] typeList)
        {
            return BlackListHelper.AreEmailsBlacklisted(emailList, typeList, _dalFactory, _log);
            
        }

        /// <summary>
        /// Returns the blacklist entries whose email holds a wildcard character, as Email/Type
        /// pairs.
        /// </summary>
        public  void GetWildcardEntries(out WildcardEntry[] entries, out int count)
        {
            // Starts as an empty array so that a null transaction or repository yields no entries
            // and a count of 0.
            entries = new WildcardEntry[0];
            BlackListHelper.CheckNullDalFactory(_dalFactory);

            using (var txn = _dalFactory.OpenWithoutTransaction(true))
            {
                var repo = txn?.GetRepositoryFor<GlobalBlacklist>();
                if (repo != null)
                {
                    var wildcardGlobalBlacklist =
                        repo.Where(x => x.Email.Contains(Star) || x.Email.Contains(Question)).ToArray();
                    entries = wildcardGlobalBlacklist.Select(x => new WildcardEntry() {Email = x.Email, Type = x.Type}).ToArray();
                }
            }
            // Always equals the array length, so callers never get a count that differs from the
            // entries returned.
            count = entries.Length;
        }
       
        #endregion
    }
}
