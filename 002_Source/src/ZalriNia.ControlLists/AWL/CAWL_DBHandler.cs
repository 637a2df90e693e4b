/*
 * Keeps a database list of auto-whitelisted email addresses with a hit count and timestamp for
 * each, and reads and writes three auto-whitelist plugin settings in a separate antispam
 * configuration database. Init must run first: it creates the CDALFactory that every list method
 * uses to open a data-access layer, with or without a transaction. Dispose or the finalizer later
 * releases that factory. The writers lower-case each email and then look it up by exact match, so
 * entries stored through them compare case-insensitively against input that is lowered the same
 * way. Most list methods log a failure and report it as false, zero or an empty result instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Linq.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using ZalriNia.Logger;
using MEC.Configuration.Base.ControlLists;

namespace ZalriNia.ControlLists.AWL
{
    /// <summary>
    /// Exposes the class to COM without a generated class interface, so COM clients reach it only
    /// through the interfaces it implements; the fixed Guid keeps its class identifier the same
    /// across builds.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("2CB60B0F-65AE-4814-946D-C1317AD98E38")]
    [ComVisible(true)]
    public class CAWL_DBHandler : IAWL_DBHandler, IDisposable
    {
        #region Variables definitions
        /// <summary>
        /// Null until Init runs, and set back to null by CleanUp, so a second Dispose does nothing.
        /// Most methods open their data-access layer outside their try block, so calling them
        /// before Init or after Dispose throws to the caller. The two AreEmails methods open it
        /// inside the try, so they log the failure and return false instead.
        /// </summary>
        private CDALFactory _dalFactory;
        /// <summary>
        /// Static, so one logger is shared by every instance.
        /// </summary>
        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.AWL");
        #endregion
        /// <summary>
        /// Leaves the factory unset; Init must be called before any list method is used.
        /// </summary>
        public CAWL_DBHandler()
        {
        }

        /// <summary>
        /// Runs CleanUp when the object is collected without Dispose having been called.
        /// </summary>
        ~CAWL_DBHandler()
        {
            CleanUp();
        }

        /// <summary>
        /// Accepts a data-access layer but stores nothing, so an instance built this way still
        /// needs Init, just like one made with the parameterless constructor.
        /// </summary>
        internal CAWL_DBHandler(IDataAccessLayer dal)
        {
        }

        private void CleanUp()
        {
            if (_dalFactory != null)
            {
                _dalFactory.Dispose();
                _dalFactory = null;
            }
            // Stops the finalizer from running CleanUp again once cleanup has been done
            // explicitly.
            GC.SuppressFinalize(this);
        }

        #region IAWL_DBHandler Members

        public void Dispose()
        {
            CleanUp();
        }

        /// <summary>
        /// Each call creates a new factory and overwrites the field, and returns whatever the
        /// factory's own Init reports for dbPath.
        /// </summary>
        public bool Init(string dbPath)
        {
            _dalFactory = new CDALFactory();
            return _dalFactory.Init(dbPath);
        }

        #endregion
        #region IManagedDbHandler<AutoWhitelist> Members

        /// <summary>
        /// Builds a single entry from the email and count, then goes through the list overload so
        /// all writes share one path.
        /// </summary>
        public virtual bool AddOrUpdate(string email, int count)
        {
            var awl = new AutoWhitelist(email, count);
            return AddOrUpdate(awl);
        }

        public virtual bool AddOrUpdate(AutoWhitelist awl)
        {
            var entries = new List<AutoWhitelist>();
            entries.Add(awl);
            return AddOrUpdate(entries);
        }

        /// <summary>
        /// Inserts entries that are not yet stored and adds the counts of those already present,
        /// all inside one transaction, so a failure on any entry rolls back the whole batch. Every
        /// entry must have a non-null Email, because the lower-casing runs before the try block.
        /// </summary>
        public virtual bool AddOrUpdate(List<AutoWhitelist> awls)
        {
            _log.Info(">> AddOrUpdate(Number of entries: {0})", awls.Count);

            // Builds new lowered copies that carry over Count and TimeStamp, so the caller's
            // objects are left unchanged and lookups match the lower-case form in which entries
            // are stored.
            awls = (from x in awls
                    select new AutoWhitelist(x.Email.ToLowerInvariant(), x.Count, x.TimeStamp)).ToList();

            bool isSuccess = true;
            using (CDataAccessLayer dataAccess = _dalFactory.OpenWithTransaction(false))
            {
                try
                {
                    IRepository<AutoWhitelist> rep = dataAccess.GetRepositoryFor<AutoWhitelist>();
                    foreach (AutoWhitelist awl in awls)
                    {
                        // Exact, case-sensitive match on the lowered address; the equality test
                        // inside the lambda is the lookup key for both the insert and the update
                        // branch.
                        var search = rep.FirstOrDefault(x => x.Email.Equals(awl.Email));

                        //If search == null, new entry will be inserted
                        if (search == null)
                        {
                            rep.Insert(awl);
                        }
                        //If search != null, existing entry will be updated.
                        else
                        {
                            // Counts add up instead of being replaced. For example, a stored count
                            // of 3 plus an incoming count of 2 becomes 5, and the stored timestamp
                            // is replaced by the incoming one.
                            search.Count += awl.Count;
                            search.TimeStamp = awl.TimeStamp;
                            rep.Update(search);
                        }
                    }
                    dataAccess.Commit();
                }
                catch (Exception ex)
                {

                    _log.Error("Error Occured while updating database. Error Message: " + ex.Message);
                    _log.Error("Full Error Details: {0}", ex);
                    // Undoes any inserts and updates already made earlier in this batch, so the
                    // result is all or nothing.
                    dataAccess.Rollback();
                    isSuccess = false;
                }
            }

            _log.Info("<< AddOrUpdate({0})", isSuccess ? "TRUE" : "FALSE");
            return isSuccess;
        }

        /// <summary>
        /// Works like AddOrUpdate but only inserts: addresses that are already stored keep their
        /// count and timestamp unchanged. The sequence is enumerated twice, once by Count() for the
        /// log and once for the projection, so it must be safe to enumerate more than once.
        /// </summary>
        public bool Add(IEnumerable<AutoWhitelist> entries)
        {
            _log.Info(">> Add(Number of entries: {0})", entries.Count());
            bool isSuccess = true;
            using (CDataAccessLayer dataAccess = _dalFactory.OpenWithTransaction(false))
            {
                try
                {
                    IRepository<AutoWhitelist> rep = dataAccess.GetRepositoryFor<AutoWhitelist>();
                    var awls = (from x in entries
                                select new AutoWhitelist(x.Email.ToLowerInvariant(), x.Count, x.TimeStamp)).ToList();

                    foreach (AutoWhitelist awl in awls)
                    {
                        var search = rep.FirstOrDefault(x => x.Email.Equals(awl.Email));

                        //If search == null, new entry will be inserted
                        if (search == null)
                        {
                            rep.Insert(awl);
                        }
                    }
                    dataAccess.Commit();
                }
                catch (Exception ex)
                {

                    _log.Error("Error Occured while updating database. Error Message: " + ex.Message);
                    _log.Error("Full Error Details: {0}", ex);
                    dataAccess.Rollback();
                    isSuccess = false;
                }
            }

            _log.Info("<< Add({0})", isSuccess ? "TRUE" : "FALSE");
            return isSuccess;
        }

        /// <summary>
        /// Wraps the address in an entry so that it reaches the list overload, which does the
        /// lowering and the lookup.
        /// </summary>
        public virtual bool Delete(string email)
        {
            var awl = new AutoWhitelist(email);
            return Delete(awl);
        }

        /// <summary>
        /// Converts each address into an entry and deletes them all in one call to the list
        /// overload.
        /// </summary>
        public virtual bool Delete(List<string> emails)
        {
            var awls = new List<AutoWhitelist>();
            foreach (string email in emails)
            {
                awls.Add(new AutoWhitelist(email));
            }
            return Delete(awls);
        }

        public virtual bool Delete(AutoWhitelist awl)
        {
            var entries = new List<AutoWhitelist>();
            entries.Add(awl);
            return Delete(entries);
        }

        /// <summary>
        /// Removes every stored entry whose lowered address matches; addresses that are not found
        /// are skipped and still count as success. Unlike the other writers, it opens the layer
        /// without a transaction, and its catch block calls no Rollback.
        /// </summary>
        public virtual bool Delete(List<AutoWhitelist> awls)
        {
            _log.Info(">> Delete(Number of Email [{0}]", awls.Count);

            // Lowers each address so it matches the lower-case stored form; the copied Count and
            // TimeStamp play no part in the lookup.
            awls = (from x in awls
                    select new AutoWhitelist(x.Email.ToLowerInvariant(), x.Count, x.TimeStamp)).ToList();

            bool isSuccess = true;
            using (CDataAccessLayer dataAccess = _dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    IRepository<AutoWhitelist> rep = dataAccess.GetRepositoryFor<AutoWhitelist>();
                    foreach (AutoWhitelist awl in awls)
                    {
                        var search = rep.FirstOrDefault(x => x.Email.Equals(awl.Email));

                        //if search != null, it will be removed
                        if (search != null)
                        {
                            rep.Delete(search);
                        }
                    }
                    dataAccess.Commit();
                }
                catch (Exception ex)
                {

                    _log.Error("Failed to delete from database. Error Message: " + ex.Message);
                    _log.Error("Full Details: {0}", ex);
                    isSuccess = false;
                }
            }

            _log.Info("<< Delete({0})", isSuccess ? "TRUE" : "FALSE");

            return isSuccess;
        }

        /// <summary>
        /// Trims the list down to maxRecords by deleting the oldest entries first, and among
        /// entries with equal timestamps, the ones with the lower count. For example, with 130
        /// stored and maxRecords 100, the first 30 in that order are deleted. When the total is at
        /// or below the limit, nothing is deleted, but the commit still runs.
        /// </summary>
        public bool PerformCleanUp(int maxRecords)
        {
            _log.Info(">> PerformCleanUp({0})", maxRecords);
            bool isSuccess = true;
            using (CDataAccessLayer dataAccess = _dalFactory.OpenWithTransaction(false))
            {
                try
                {
                    IRepository<AutoWhitelist> rep = dataAccess.GetRepositoryFor<AutoWhitelist>();
                    var totalRecords = rep.Count();
                    _log.Info("Number of Whitelist Entries: [{0}]", totalRecords);
                    if (totalRecords > maxRecords)
                    {
                        // The sort keys decide which entries survive: the most recently seen
                        // entries, and on a tie the more frequently seen ones, are kept.
                        var list = (from entry in rep
                                    orderby entry.TimeStamp, entry.Count
                                    select entry)
                                    .Take(totalRecords - maxRecords);

                        foreach (var awl in list)
                        {
                            rep.Delete(awl);
                        }
                    }
                    dataAccess.Commit();
                }
                catch (Exception ex)
                {

                    _log.Error("Error Occured during PerformCleanUp. Error Message: " + ex.Message);
                    _log.Error("Full Error Details: {0}", ex);
                    isSuccess = false;
                    dataAccess.Rollback();
                }
            }

            _log.Info("<< PerformCleanUp({0})", isSuccess ? "TRUE" : "FALSE");

            return isSuccess;
        }

        public bool AreEmailsAutoWhitelisted(string[] emailList)
        {
            _log.Info(">> AreEmailsAutoWhitelisted(Emails Count {0})", emailList.Count());

            bool found = true;

            // Drops null and empty items and lowers the rest, so callers may pass sparse arrays.
            var emails = (from item in emailList
                          where (!string.IsNullOrEmpty(item))
                          select item.ToLowerInvariant()).ToList();

            // When no usable address remains, the method returns false without opening the
            // database.
            if (emails.Count == 0)
            {
                _log.Info("Emails Count is 0...nothing to check here!");
                _log.Info("<< AreEmailsAutoWhitelisted(FALSE)");
                return false;
            }

            try
            {
                // Opened inside the try block, so a failure to open is logged and reported as not
                // found instead of being thrown.
                using (CDataAccessLayer dataAccess = _dalFactory.OpenWithoutTransaction(true))
                {
                    IRepository<AutoWhitelist> rep = dataAccess.GetRepositoryFor<AutoWhitelist>();
                    // The whole lowered list is tested in one query against every stored email,
                    // rather than one lookup per address.
                    found = rep.Any(x => emails.Contains(x.Email));
                }
            }
            catch (Exception ex)
            {
                _log.Error(("Failed to search for emails. Error Message: " + ex.Message));
                _log.Error("Full Details: {0}", ex);
                found = false;
            }

            _log.Info("<< AreEmailsAutoWhitelisted({0})", found ? "TRUE" : "FALSE");
            return found;
        }

        public bool AreEmailsAutoWhitelistWildCarded(string[] emailList)
        {
            var emails = (from item in emailList
                          where (!string.IsNullOrEmpty(item))
                          select item.ToLowerInvariant()).ToList();

            _log.Info(">> AreEmailsAutoWhitelistWildCarded(Emails Count [{0}]]", emails.Count);

            if (emails.Count == 0)
            {
                _log.Info("Emails Count is 0...nothing to check here!");
                _log.Info("<< AreEmailsAutoWhitelistWildCarded(FALSE)");
                return false;
            }

            // Starts as true so the loop can run; it turns false at the first address that has no
            // matching pattern.
            bool found = true;
            try
            {
                using (CDataAccessLayer dataAccess = _dalFactory.OpenWithoutTransaction(true))
                {
                    // Limits the query to wildcard entries, so plain stored addresses never take
                    // part in this check.
                    var rep = (from x in dataAccess.GetRepositoryFor<AutoWhitelist>()
                               where x.Email.Contains("*")
                               select x);

                    // The loop condition stops checking further addresses once one has failed to
                    // match.
                    for (int i = 0; i < emails.Count & found; i++)
                    {
                        // SqlMethods.Like can only run inside a LINQ to SQL query, so the match is
                        // evaluated by the database. Only "*" is rewritten, so any "%" or "_" in a
                        // stored pattern also acts as a LIKE wildcard.
                        if ((from x in rep
                             where SqlMethods.Like(emails[i], x.Email.Replace("*", "%"))
                             select x.Id).Count() == 0)
                        {
                            found = false;
                        }
                    }
                    _log.Info("Emails [{0}] while executing wild card checking!", found ? "FOUND" : "NOT FOUND");
                }
            }
            catch (Exception ex)
            {
                _log.Error(("Failed to search for emails. Error Message: " + ex.Message));
                _log.Error("Full Details: {0}", ex);
                found = false;
            }

            _log.Info("<< AreEmailsAutoWhitelistWildCarded({0})", found ? "TRUE" : "FALSE");
            return found;
        }

        /// <summary>
        /// Maps each stored Id to its email. If the query fails, the error is logged and an empty
        /// dictionary is returned.
        /// </summary>
        public Dictionary<int, string> GetAllAutoWhitelist()
        {
            _log.Info(">> GetAllAutoWhitelist()");
            Dictionary<int, string> awls = new Dictionary<int, string>();
            using (CDataAccessLayer dataAccess = _dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    IRepository<AutoWhitelist> rep = dataAccess.GetRepositoryFor<AutoWhitelist>();
                    awls = rep.ToDictionary(x => x.Id, x => x.Email);
                }
                catch (Exception ex)
                {

                    _log.Error(("Failed to search for emails. Error Message: " + ex.Message));
                    _log.Error("Full Details: {0}", ex);
                }
            }
            _log.Info("<< GetAllAutoWhitelist()");
            return awls;
        }

        /// <summary>
        /// Returns one page of Id-to-email pairs ordered by email, filtered by a substring when
        /// searchText has content. totalRecords receives the number of matches before paging. For
        /// example, 25 matches with pageSize 10 gives totalRecords 25 and three pages.
        /// </summary>
        public Dictionary<int, string> GetAutoWhitelist(string searchText, int pageNumber, int pageSize, out int totalRecords)
        {
            _log.Info(">> GetAutoWhitelist(Search Text [{0}] Page Number [{1}] Page Size [{2}])", searchText, pageNumber, pageSize);
            var awls = new Dictionary<int, string>();
            totalRecords = 0;

            using (CDataAccessLayer dataAccess = _dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    IRepository<AutoWhitelist> rep = dataAccess.GetRepositoryFor<AutoWhitelist>();
                    // This full-table count is overwritten below by the match count once the query
                    // succeeds; it remains the output only if a later step throws.
                    totalRecords = rep.Count();

                    //If no search text is specified, all records are returned. Otherwise, only search results are returned.
                    if (string.IsNullOrEmpty(searchText) || string.IsNullOrWhiteSpace(searchText))
                    {
                        awls = (from x in rep.OrderBy(x => x.Email)
                                select new { x.Id, x.Email }).ToDictionary(x => x.Id, x => x.Email);
                    }
                    else
                    {
                        // searchText is used exactly as given, without lowering, while the entries
                        // written by this class are stored in lower case.
                        awls = (from x in rep.Where(x => x.Email.Contains(searchText)).OrderBy(x => x.Email)
                                select new { x.Id, x.Email }).ToDictionary(x => x.Id, x => x.Email);
                    }

                    //totalRecords depends on the search to return the record.
                    totalRecords = awls.Count;

                    // Page numbers start at 1. For pageNumber 2 and pageSize 10, the first 20 are
                    // taken and then 10 are skipped, which leaves items 11 to 20. A pageNumber of
                    // 0 or less gives an empty page, and a page past the end also comes back
                    // empty.
                    awls = awls.Take(pageNumber * pageSize).ToDictionary(x => x.Key, x => x.Value);
                    awls = awls.Skip((pageNumber - 1) * pageSize).ToDictionary(x => x.Key, x => x.Value);
                }
                catch (Exception ex)
                {

                    _log.Error("Failed to search for emails. Error Message: " + ex.Message);
                    _log.Error("Full Details: {0}", ex);
                }
            }
            _log.Info("Total Records: [{0}]", totalRecords);
            _log.Info("<< GetAutoWhitelist()");

            return awls;
        }

        /// <summary>
        /// Counts every stored entry. If the count fails, the error is logged and 0 is returned.
        /// </summary>
        public int GetAutoWhitelistTotal()
        {
            _log.Info(">> GetAutoWhitelistTotal()");
            int total = 0;
            using (CDataAccessLayer dataAccess = _dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    total = dataAccess.GetRepositoryFor<AutoWhitelist>().Count();
                }
                catch (Exception ex)
                {
                    _log.Error("Error while retrieving global whitelist total. Error Message: {0}", ex.Message);
                    _log.Error("Full Details: {0}", ex.ToString());
                }
            }
            _log.Info("Auto Whitelist Count [{0}]", total);
            _log.Info("<< GetAutoWhitelistTotal()");
            return total;
        }

        /// <summary>
        /// Reads the whole table ordered by email into memory, copying Email, Count and TimeStamp
        /// into new entries, and then cuts out one page with the same take-then-skip arithmetic as
        /// the dictionary overload.
        /// </summary>
        public List<AutoWhitelist> GetAutoWhitelist(int pageNumber, int pageSize)
        {
            _log.Info(">> GetAllAutoWhitelist(Page Number [{0}] Page Size [{1}] )", pageNumber, pageSize);
            var awls = new List<AutoWhitelist>();
            using (CDataAccessLayer dataAccess = _dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    var currentAwls = from email in dataAccess.GetRepositoryFor<AutoWhitelist>().OrderBy(email => email.Email)
                                      select new AutoWhitelist(email.Email, email.Count, email.TimeStamp);

                    awls = currentAwls.ToList();
                    awls = awls.Take(pageNumber * pageSize).ToList();
                    awls = awls.Skip((pageNumber - 1) * pageSize).ToList();
                }
                catch (Exception ex)
                {
                    _log.Error("Failed to search for emails. Error Message: " + ex.Message);
                    _log.Error("Full Details: {0}", ex);
                }
            }
            _log.Info("<< GetAllAutoWhitelist(Returning {0} emails)", awls.Count);
            return awls;
        }
        #endregion
        #region IAutoWhitelistPluginManager
        //Public methods
        /// <summary>
        /// Gets a boolean value indicating whether auto whitelist plugin is enabled.
        /// </summary>
        public virtual bool GetIsAutoWhitelistEnabled()
        {
            // Reads the flag from the first row of the plugin settings table. There is no try
            // block here, so this method does not catch errors raised by the command, including
            // the missing-row exception below.
            _log.Info(">> GetIsAutoWhitelistEnabled ?");

            // This default is returned only if the callback never assigns a value.
            bool isEnabled = true;

            CHelper.AntispamConfigAccessLayer.HandleAntiSpamDbCommand(command =>
                                                                            {
                                                                                command.CommandText =
                                                                                    "SELECT [enable_autowhitelistfiltering] FROM [autowhitelistplugin]";

                                                                                using (DbDataReader reader = command.ExecuteReader())
                                                                                {
                                                                                    if (reader.Read())
                                                                                    {
                                                                                        // The flag is stored as an integer and converted to
                                                                                        // a bool by the remoting helper.
                                                                                        isEnabled = CHelper.RemotingHelper.GetBooleanDBValue(Convert.ToInt32(reader["enable_autowhitelistfiltering"]));
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        // An empty settings table is treated as an error
                                                                                        // instead of falling back to the default.
                                                                                        throw new InvalidOperationException(
                                                                                                            "isEnabled option was not found in autowhitelistplugin table in antispam configuration db");
                                                                                    }
                                                                                }
                                                                            });

            _log.Info(string.Format("<< GetIsAutoWhitelistEnabled ? {0}", isEnabled));

            return isEnabled;
        }

        /// <summary>
        /// Gets a boolean value indicating whether auto whitelist plugin is auto populated.
        /// </summary>
        public virtual bool GetIsAutoWhitelistAutoPopulated()
        {
            _log.Info(">> GetIsAutoWhitelistEnabled ?");

            // Same pattern as the enabled flag, reading the auto-populate column; the default true
            // survives only if the callback never assigns a value.
            bool isAutoPopulated = true;

            CHelper.AntispamConfigAccessLayer.HandleAntiSpamDbCommand(command =>
            {
                command.CommandText =
                    "SELECT [enable_autowhitelist] FROM [autowhitelistplugin]";

                using (DbDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        isAutoPopulated = CHelper.RemotingHelper.GetBooleanDBValue(Convert.ToInt32(reader["enable_autowhitelist"]));
                    }
                    else
                    {
                        // A missing settings row raises an error instead of returning the default.
                        throw new InvalidOperationException(
                                            "isAutoPopulated option was not found in autowhitelistplugin table in antispam configuration db");
                    }
                }
            });

            _log.Info(string.Format("<< GetIsAutoWhitelistAutoPopulated ? {0}", isAutoPopulated));

            return isAutoPopulated;
        }

        /// <summary>
        /// Gets an integer value indicating maximum number of entries allowed by the auto whitelist plugin.
        /// </summary>
        public virtual int GetMaxEntries()
        {
            _log.Info(">> GetMaxEntries");

            // The value -1 marks a limit that was never read and is returned only if the callback
            // does not assign one. The stored value is then used as the limit for PerformCleanUp.
            int maxEntries = -1;//Not initialized

            CHelper.AntispamConfigAccessLayer.HandleAntiSpamDbCommand(command =>
                                                                            {
                                                                                command.CommandText =
                                                                                    "SELECT [max_records] FROM [autowhitelistplugin]";
                                                                                using (var reader = command.ExecuteReader())
                                                                                {
                                                                                    if (reader.Read())
                                                                                    {
                                                                                        // The stored value is returned as it is, with no
                                                                                        // range check.
                                                                                        maxEntries = Convert.ToInt32(reader["max_records"]);
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        throw new InvalidOperationException(
                                                                                                            "maxEntries option was not found in autowhitelistplugin table in antispam configuration db");
                                                                                    }
                                                                                }
                                                                            });

            _log.Info(string.Format("<< GetMaxEntries ? {0}", maxEntries));
            return maxEntries;
        }

        /// <summary>
        /// Updates the auto whitelist plugin service with new configuration.
        /// </summary>
        /// <param name="isAutoWhitelistEnabled">A boolean value indicating whether auto whitelist antispam filter is enabled.</param>
        public virtual bool SetIsAutoWhitelistEnabled(bool isAutoWhitelistEnabled)
        {

            // Unlike the getters, this method catches any failure from the command, logs it and
            // reports it as false.
            bool isSuccess = true;
            _log.Info(string.Format(">> SetIsAutoWhitelistEnabled {0}", isAutoWhitelistEnabled));
            try
            {
                CHelper.AntispamConfigAccessLayer.HandleAntiSpamDbCommand(command =>
                                                                              {
                                                                                  // create Parameters
                                                                                  DbParameter param1 = command.CreateParameter();
                                                                                  param1.DbType = DbType.Int32;
                                                                                  param1.ParameterName = "@IsEmailAutoWhitelistEnabled";
                                                                                  // The bool is converted into the integer form the
                                                                                  // column stores, the reverse of GetBooleanDBValue in
                                                                                  // the getter.
                                                                                  param1.Value =
                                                                                                        CHelper.RemotingHelper.
                                                                                                        GetIntDBValue(
                                                                                                          isAutoWhitelistEnabled);

                                                                                  // The statement has no WHERE clause, so it updates
                                                                                  // every row of the settings table; its single
                                                                                  // positional "?" is filled by the one parameter
                                                                                  // added next.
                                                                                  command.CommandText =
                                                                                      "UPDATE [autowhitelistplugin] SET [enable_autowhitelistfiltering] = ?";

                                                                                  // add the parameters for the UPDATE
                                                                                  command.Parameters.Add(param1);
                                                                                                      
                                                                                  command.ExecuteNonQuery();
                                                                              });
            }
            catch (Exception ex)
            {
                _log.Error("Error Occured while updating database. Error Message: " + ex.Message);
                _log.Error("Full Error Details: {0}", ex.ToString());
                
                isSuccess = false;
            }

            _log.Info(string.Format("<< SetIsAutoWhitelistEnabled -> {0}", isSuccess));
            return isSuccess;
        }

        public virtual bool SetIsAutoWhitelistAutoPopulated(bool isAutoWhitelistAutoPopulated)
        {

            bool isSuccess = true;
            _log.Info(string.Format(">> SetIsAutoWhitelistAutoPopulated {0}", isAutoWhitelistAutoPopulated));
            try
            {
                CHelper.AntispamConfigAccessLayer.HandleAntiSpamDbCommand(command =>
                {
                    // create Parameter
                    DbParameter param1 = command.CreateParameter();
                    // Stored as an Int32, matching the integer conversion that
                    // GetIsAutoWhitelistAutoPopulated reads back.
                    param1.DbType = DbType.Int32;
                    param1.ParameterName = "@IsAutoWhitelistAutoPopulated";
                    param1.Value =
                                          CHelper.RemotingHelper.
                                          GetIntDBValue(
                                            isAutoWhitelistAutoPopulated);

                    // Updates the auto-populate column in every settings row through the single
                    // positional placeholder.
                    command.CommandText =
                        "UPDATE [autowhitelistplugin] SET [enable_autowhitelist] = ?";

                    // add the parameter for the UPDATE
                    command.Parameters.Add(param1);

                    command.ExecuteNonQuery();
                });
            }
            catch (Exception ex)
            {
                _log.Error("Error Occured while updating database. Error Message: " + ex.Message);
                _log.Error("Full Error Details: {0}", ex.ToString());

                isSuccess = false;
            }

            _log.Info(string.Format("<< SetIsAutoWhitelistAutoPopulated -> {0}", isSuccess));
            return isSuccess;
        }

        public virtual bool SetMaxEntries(int maxEntries)
        {
            bool isSuccess = true;

            _log.Info(string.Format(">> SetMaxEntries {0}", maxEntries));

            try
            {
                CHelper.AntispamConfigAccessLayer.HandleAntiSpamDbCommand(command =>
                {
                    // create Parameter
                    DbParameter param1 = command.CreateParameter();
                    param1.DbType = DbType.Int32;
                    param1.ParameterName = "@AutoWhitelistLimit";
                    // Written as given, so a negative or zero limit is stored unchanged.
                    param1.Value = maxEntries;

                    command.CommandText =
                        "UPDATE [autowhitelistplugin] SET [max_records] = ?";

                    // add the parameter for the UPDATE
                    command.Parameters.Add(param1);
                    command.ExecuteNonQuery();
                });
            }
            catch (Exception ex)
            {
                _log.Error("Error Occured while updating database. Error Message: " + ex.Message);
                _log.Error("Full Error Details: {0}", ex.ToString());

                isSuccess = false;
            }

            _log.Info(string.Format("<< SetMaxEntries -> {0}", isSuccess));
            return isSuccess;
        }

        /// <summary>
        /// Applies all three settings and returns true only if every setter succeeded. Each setter
        /// runs in its own command, so the changes are not atomic.
        /// </summary>
        public virtual bool Update(bool isAutoWhitelistEnabled, bool isAutoWhitelistAutoPopulated, int maxEntries)
        {
            bool isSuccess = true;

            _log.Info(">> Update");

            // The non-short-circuit &= lets all three setters run even after one fails. For
            // example, if the enabled flag succeeds, auto-populate fails and the limit succeeds,
            // the result is false but two settings have still changed.
            isSuccess &= SetIsAutoWhitelistEnabled(isAutoWhitelistEnabled);
            isSuccess &= SetIsAutoWhitelistAutoPopulated(isAutoWhitelistAutoPopulated);
            isSuccess &= SetMaxEntries(maxEntries);

            _log.Info(string.Format("<< Update -> {0}", isSuccess));

            return isSuccess;
        }
        #endregion
    }
}
