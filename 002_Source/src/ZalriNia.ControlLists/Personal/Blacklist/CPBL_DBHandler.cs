/*
 * Stores and queries per-user email blocklists through repositories opened from a data access
 * factory, and reads or writes the feature's global on/off switch through a separate configuration
 * command helper. Init must run first, because it records the database path and creates the
 * factory and the address-to-SID helper that every list method uses. A user argument that contains
 * "@" is treated as an address and resolved to a SID, and SIDs and addresses are lowercased before
 * lookups. Adding an entry also removes the same user/address pair from the personal whitelist
 * once the blocklist row is committed. Most methods log database errors and return false, zero or
 * an empty collection instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Linq.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ZalriNia.ControlLists.Personal.Whitelist;
using ZalriNia.Logger;
using MEC.Configuration.Base.ControlLists;
using NHibernate;
using User = MEC.Configuration.Base.ControlLists.User;

namespace ZalriNia.ControlLists.Personal.Blacklist
{
    /// <summary>
    /// With ClassInterfaceType.None, COM callers reach this class only through the interfaces it
    /// implements, and the fixed Guid keeps its COM class identifier the same across builds.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("B8355BCD-9CF8-464D-8D3A-7A93F4BE4044")]
    public class CPBL_DBHandler : IPBL_DBHandler, IDBHandler, IDisposable, IManagedDbHandler<PersonalBlacklist>
    {
        #region Declaration

        /// <summary>
        /// Created by Init and released by CleanUp; every database method opens its own unit of
        /// work from this factory, so Init is a precondition for all of them.
        /// </summary>
        private CDALFactory _dalFactory;
        /// <summary>
        /// Resolves an SMTP address to a SID for the methods that accept either form; it is created
        /// in Init with the class logger.
        /// </summary>
        private CHelperClass _helper;
        /// <summary>
        /// Kept so AddOrUpdate can initialise the personal whitelist store against the same
        /// database path that Init opened.
        /// </summary>
        private string _dbPath;
        /// <summary>
        /// Static, so a single logger is shared by every instance of the handler and by the helper
        /// built in Init.
        /// </summary>
        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.PBL");

        #endregion Declaration

        #region Constructor/Destructor

        public CPBL_DBHandler()
        {
            // Writes a banner plus the product and file version of the executing assembly, so log
            // output can be matched to the deployed build.
            _log.Info("=================== Personal BlackList ===================");
            _log.Info("Product Version: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion +
                            " File Vesion: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
        }

        ~CPBL_DBHandler()
        {
            // Releases the factory if Dispose was never called; because CleanUp nulls the field,
            // running after Dispose does nothing.
            CleanUp();
            _log.Info("===============================================================");
        }

        internal CPBL_DBHandler(IDataAccessLayer dal)
        {
        }

        #endregion Constructor/Destructor

        #region Public Functions

        public void Dispose()
        {
            // Dispose and the finalizer share CleanUp, so calling Dispose more than once is
            // harmless.
            CleanUp();
        }

        private void CleanUp()
        {
            // GC.SuppressFinalize runs only when a factory was actually disposed, so a handler
            // that was never initialised stays on the finalization queue and its finalizer still
            // runs.
            if (_dalFactory != null)
            {
                _dalFactory.Dispose();
                _dalFactory = null;
                GC.SuppressFinalize(this);
            }
        }

        public bool Init(string dbPath)
        {
            // The path is stored before the factory is opened, and the handler keeps the factory
            // and helper even when the factory's Init reports false.
            _dbPath = dbPath;
            _dalFactory = new CDALFactory();
            _helper = new CHelperClass(_log);
            // The returned flag is the factory's own Init result for dbPath.
            return _dalFactory.Init(dbPath);
        }

        public virtual bool Add(string user, string emailToBlacklist)
        {
            // Wraps the pair into one entry so it follows the same insertion path as bulk adds,
            // including removal from the whitelist.
            return AddOrUpdate(new PersonalBlacklist(emailToBlacklist, user));
        }

        /// <summary>
        ///     Fxn to bulk Add Emails to Blacklist.
        /// </summary>
        /// <param name="user"></param>
        /// <param name="emailList"></param>
        /// <returns></returns>
        public virtual bool Add(string user, string[] emailList, out int numBlacklisted)
        {
            // numBlacklisted counts entries for which AddOrUpdate returned true; a pair rejected
            // as a duplicate still counts, a failed one does not. Example: three addresses where
            // only the second fails give numBlacklisted = 2.
            numBlacklisted = 0;
            bool retValue = true;

            foreach (string emailID in emailList)
                if (AddOrUpdate(new PersonalBlacklist(emailID, user)))
                    numBlacklisted++;

            // retValue is set to true and not changed afterwards, so the per-entry outcome reaches
            // callers only through numBlacklisted.
            return retValue;
        }

        /// <summary>
        ///     Adds/Update an Entry into Personal Blacklist DataBase.
        /// </summary>
        /// <param name="pblEntry">Blacklist entry to be added</param>
        /// <returns></returns>
        public virtual bool AddOrUpdate(PersonalBlacklist pblEntry)
        {
            List<PersonalBlacklist> entries = new List<PersonalBlacklist>();
            // A single entry goes through the list overload so there is only one place that writes
            // blocklist rows.
            entries.Add(pblEntry);
            return AddOrUpdate(entries);
        }

        /// <summary>
        ///     Adds/Update an Entry into Personal Blacklist DataBase.
        /// </summary>
        /// <param name="pblEntries">List of Blacklist entries to be added</param>
        /// <returns></returns>
        public virtual bool AddOrUpdate(List<PersonalBlacklist> pblEntries)
        {
            _log.Info(">> AddOrUpdate() - List Size {0}", pblEntries.Count);
            bool retStatus = true;
            // The whitelist handler is created and initialised on every call; if its Init fails,
            // no entry is written and false is returned before the loop starts.
            var personalWhitelistDb = new CDBFactory(SetupType.LocalNode).GetPersonalWhitelistDB();
            if (!personalWhitelistDb.Init(_dbPath))
            {
                _log.Error("Failed to initialize PWL. Returning false...");
                return false;
            }

            foreach (var pblEntry in pblEntries)
            {
                // The Sid and address are lowercased first, so lookups and newly inserted rows use
                // lowercase values.
                var user = pblEntry.Id.UserId.Sid.ToLowerInvariant();
                var emailToBlacklist = pblEntry.Id.EmailId.EmailAddress.ToLowerInvariant();
                _log.Debug("Add({0}, {1})", user, emailToBlacklist);
                var actualEmail = "";
                // An "@" in the Sid marks an address: the address is kept so a newly created User
                // can record it in UserEmails, and the resolved SID is used for every lookup.
                if (user.Contains("@"))
                {
                    actualEmail = user;
                    user = _helper.GetSID(user).ToLowerInvariant();
                }

                // Each entry gets its own connection and transaction, so entries committed before
                // a later failure stay in the database.
                using (var dal = _dalFactory.OpenWithoutTransaction(false))
                {
                    try
                    {
                        dal.OpenTransaction();
                        IRepository<User> userRepo = dal.GetRepositoryFor<User>();
                        // The stored Sid is lowercased in the comparison, so an existing user
                        // matches whatever case it was saved with.
                        User userDetails =
                            userRepo.FirstOrDefault(x => x.Sid.ToLowerInvariant().Equals(user));
                        // A user missing from the database is created on the spot, with its
                        // address attached only when the caller passed an address rather than a
                        // SID.
                        if (userDetails == null)
                        {
                            if (string.IsNullOrWhiteSpace(actualEmail))
                                userDetails = userRepo.Insert(new User {Sid = user});
                            else
                                userDetails = userRepo.Insert(new User {Sid = user, UserEmails = {actualEmail}});
                        }

                        IRepository<Email> emailRepo = dal.GetRepositoryFor<Email>();
                        // Same find-or-create step for the blocked address, also matched by
                        // lowercasing the stored value.
                        Email emailDetails =
                            emailRepo.FirstOrDefault(x => x.EmailAddress.ToLowerInvariant().Equals(emailToBlacklist));
                        if (emailDetails == null)
                            emailDetails = emailRepo.Insert(new Email {EmailAddress = emailToBlacklist});

                        var pblRepo = dal.GetRepositoryFor<PersonalBlacklist>();
                        // The row is built only from the email and user records resolved above, so
                        // the key always points at persisted rows rather than at the caller's
                        // objects.
                        pblRepo.InsertOrUpdate(new PersonalBlacklist
                            {
                                Id = new PersonalBlacklistId {EmailId = emailDetails, UserId = userDetails}
                            });
                        // The commit comes before the whitelist delete, so the pair leaves the
                        // whitelist only after the blocklist row is saved; the delete's result is
                        // only logged and does not affect retStatus.
                        dal.Commit();
                        _log.Debug("Deleting from Whitelist...Success[{0}]", personalWhitelistDb.Delete(userDetails.Sid, emailDetails.EmailAddress));
                    }
                    catch (NonUniqueObjectException)
                    {
                        // A duplicate is treated as already blocked: this entry's transaction is
                        // rolled back but retStatus stays true.
                        _log.Warn("Entry already exists");
                        dal.Rollback();
                    }
                    catch (Exception e)
                    {
                        // Any other error rolls back only this entry, marks the overall result
                        // false and moves on to the next entry.
                        _log.Error("Failed to update database. Error Message: " + e.Message);
                        _log.Error("Full Details: {0}", e);
                        dal.Rollback();
                        retStatus = false;
                    }
                }
            }

            _log.Info("<< AddOrUpdate({0})", retStatus ? "TRUE" : "FALSE");
            return retStatus;
        }

        public bool Add(IEnumerable<PersonalBlacklist> entries)
        {
            // Materialises the sequence so the list overload can count and iterate it.
            return AddOrUpdate(entries.ToList());
        }

        public virtual bool GetIsPersonalBlocklistEnabled()
        {
            _log.Info(">> GetIsPersonalBlocklistEnabled ?");

            // The initial value is replaced by the row's value; a missing row raises an exception
            // rather than keeping this default.
            var isEnabled = true;

            try
            {
                // The delegate runs with a command supplied by the configuration access layer, and
                // only the first row returned is read.
                CHelper.AntispamConfigAccessLayer.HandleAntiSpamDbCommand(delegate(DbCommand command)
                {
                    command.CommandText = "SELECT [pbl_enabled] FROM [tb_personal_wlbl]";

                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // The stored integer is converted to a bool by the remoting helper,
                            // matching how Update writes it with GetIntDBValue.
                            isEnabled = CHelper.RemotingHelper.GetBooleanDBValue(Convert.ToInt32(reader["pbl_enabled"]));
                        }
                        else
                        {
                            throw new InvalidOperationException("Could not find personal blocklist enabled option in configuration database");
                        }
                    }
                });
            }
            catch (Exception e)
            {
                _log.Error("Error Occured while updating database. Error Message: " + e.Message);
                _log.Error("Full Error Details: {0}", e.ToString());
                // Unlike the other methods here, errors are rethrown after logging, so callers
                // must handle them.
                throw;
            }

            _log.Info(string.Format("<< GetIsPersonalBlocklistEnabled ? {0}", isEnabled));

            return isEnabled;
        }

        public virtual bool Update(bool isPersonalBlocklistEnabled)
        {
            _log.Info(">> Update(isPersonalBlocklistEnabled: {0})", isPersonalBlocklistEnabled);

            var retStatus = true;

            try
            {
                CHelper.AntispamConfigAccessLayer.HandleAntiSpamDbCommand(delegate(DbCommand command)
                {
                    var IsPersonalizedBlocklistEnabledParam = command.CreateParameter();
                    IsPersonalizedBlocklistEnabledParam.DbType = DbType.Int32;
                    IsPersonalizedBlocklistEnabledParam.ParameterName = "@IsPersonalizedBlocklistEnabled";
                    // The bool is converted to its integer database form, the inverse of the
                    // conversion used when reading the switch.
                    IsPersonalizedBlocklistEnabledParam.Value = CHelper.RemotingHelper.GetIntDBValue(isPersonalBlocklistEnabled);

                    // There is no WHERE clause, so every row of the settings table receives the
                    // value supplied by the single positional parameter.
                    command.CommandText = "UPDATE [tb_personal_wlbl] SET [pbl_enabled] = ?";
                    command.Parameters.Add(IsPersonalizedBlocklistEnabledParam);
                    command.ExecuteNonQuery();
                });
            }
            catch (Exception e)
            {
                _log.Error("Error Occured while updating database. Error Message: " + e.Message);
                _log.Error("Full Error Details: {0}", e.ToString());
                // Failure is reported as false rather than thrown, so callers must check the
                // return value.
                retStatus = false;
            }

            _log.Info("<< Update({0})", retStatus.ToString());

            return retStatus;
        }

        /// <summary>
        ///     Delete all blacklisted emails for specified user.
        /// </summary>
        /// <param name="user">user email(SMTP) address, SID or PublicEveryone</param>
        /// <returns>Status of operation, If no record to return true.</returns>
        public virtual bool Delete(string user)
        {
            _log.Info(">> Delete({0})", user);
            bool retStatus = true;

            // An address is resolved to a SID before lowercasing; an empty result returns false
            // without opening a transaction.
            if (user.Contains("@"))
                user = _helper.GetSID(user);
            user = user.ToLowerInvariant();
            if (string.IsNullOrEmpty(user))
                return false;

            using (var dal = _dalFactory.OpenWithTransaction(false))
            {
                try
                {
                    IRepository<PersonalBlacklist> repo = dal.GetRepositoryFor<PersonalBlacklist>();
                    // Every row for the SID is deleted inside one transaction; when none exist the
                    // commit still runs and the method returns true.
                    IQueryable<PersonalBlacklist> blackList = repo.Where(x => x.Id.UserId.Sid.Equals(user));
                    if (blackList != null)
                    {
                        foreach (var entry in blackList)
                        {
                            repo.Delete(entry);
                        }
                    }
                    dal.Commit();
                }
                catch (Exception e)
                {
                    _log.Error("Failed to delete from database. Error Message: " + e.Message);
                    _log.Error("Full Details: {0}", e);
                    dal.Rollback();
                    retStatus = false;
                }
            }

            _log.Info("<< Delete({0})", retStatus ? "TRUE" : "FALSE");

            return retStatus;
        }

        /// <summary>
        ///     Delete an email in blacklist for specified user.
        /// </summary>
        /// <param name="user">user email(SMTP) address, SID or PublicEveryone</param>
        /// <param name="email">email addesss to delete.</param>
        /// <returns>Status of operation, If no record to return true.</returns>
        public virtual bool Delete(string user, string email)
        {
            _log.Info(">> Delete({0}, {1})", user, email);
            bool retStatus = true;

            // Validate that user and email are not null/empty/whitespace before attempting any DB work
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(email))
            {
                _log.Warn("Delete aborted: user or email is null/empty/whitespace. user='{0}', email='{1}'", user, email);
                return false;
            }

            // Only addresses go through SID resolution; any other value is used directly as the
            // SID.
            if (user.Contains("@"))
                user = _helper.GetSID(user);

            // Re-check: GetSID may return null or empty if the address could not be resolved
            if (string.IsNullOrWhiteSpace(user))
            {
                _log.Warn("Delete aborted: SID resolution returned an empty value. user='{0}', email='{1}'", user, email);
                return false;
            }

            // AddOrUpdate stores new SIDs and addresses in lowercase and this lookup compares with
            // plain Equals, so both inputs are lowercased here.
            user = user.ToLowerInvariant();
            email = email.ToLowerInvariant();

            using (var dal = _dalFactory.OpenWithTransaction(false))
            {
                try
                {
                    IRepository<PersonalBlacklist> repo = dal.GetRepositoryFor<PersonalBlacklist>();
                    PersonalBlacklist entry = repo.FirstOrDefault(x => x.Id.UserId.Sid.Equals(user) &&
                                                                       x.Id.EmailId.EmailAddress.Equals(email));

                    // The pair is matched on both parts of the key, so other addresses blocked by
                    // the same user are untouched.
                    if (entry != null)
                    {
                        repo.Delete(entry);
                    }
                    else
                    {
                        // A missing pair is logged as a warning, yet the commit still runs and
                        // true is returned.
                        _log.Warn("Delete: no matching entry found for user='{0}', email='{1}'", user, email);
                    }
                    dal.Commit();
                }
                catch (Exception e)
                {
                    _log.Error("Failed to delete from database. Error Message: " + e.Message);
                    _log.Error("Full Details: {0}", e);
                    dal.Rollback();
                    retStatus = false;
                }
            }

            _log.Info("<< Delete({0})", retStatus ? "TRUE" : "FALSE");
            return retStatus;
        }

        /// <summary>
        ///     Deletes a specified list of emails in blacklist for specified user.
        /// </summary>
        /// <param name="user">user email(SMTP) address, SID or PublicEveryone</param>
        /// <param name="emailsToDelete">email addesses to delete.</param>
        /// <returns>Status of operation, If no record to return true.</returns>
        public virtual bool Delete(string user, List<string> emailsToDelete)
        {
            // The user is lowercased before the "@" check and again after resolution, since the
            // resolved SID may come back in another case.
            user = user.ToLowerInvariant();
            // Addresses are lowercased once, before the transaction, to match the lowercase values
            // written by AddOrUpdate.
            List<string> lstEmails = emailsToDelete.Select(x => x.ToLowerInvariant()).ToList();
            bool retStatus = true;

            _log.Info(">> Delete({0}, {1})", user, lstEmails.Count);
            if (user.Contains("@"))
                user = _helper.GetSID(user);

            if (string.IsNullOrEmpty(user))
                return false;
            user = user.ToLowerInvariant();

            // All deletions share one transaction, so a failure on any address rolls back the
            // earlier ones as well; addresses without a row are skipped silently.
            using (var dal = _dalFactory.OpenWithTransaction(false))
            {
                try
                {
                    IRepository<PersonalBlacklist> repo = dal.GetRepositoryFor<PersonalBlacklist>();
                    foreach (var email in lstEmails)
                    {
                        PersonalBlacklist entry = repo.FirstOrDefault(x => x.Id.UserId.Sid.Equals(user) &&
                                                                           x.Id.EmailId.EmailAddress.Equals(email));
                        if (entry != null)
                        {
                            repo.Delete(entry);
                        }
                    }
                    dal.Commit();
                }
                catch (Exception e)
                {
                    _log.Error("Failed to delete from database. Error Message: " + e.Message);
                    _log.Error("Full Details: {0}", e);
                    dal.Rollback();
                    retStatus = false;
                }
            }

            _log.Info("<< Delete({0})", retStatus ? "TRUE" : "FALSE");
            return retStatus;
        }

        /// <summary>
        ///     Deletes a blacklist entry starting from the list above!
        /// </summary>
        /// <param name="pblEntry">Blacklist entry to be deleted</param>
        /// <returns></returns>
        public virtual bool Delete(PersonalBlacklist pblEntry)
        {
            List<PersonalBlacklist> entries = new List<PersonalBlacklist>();
            entries.Add(pblEntry);
            // Routed through the list overload so single and bulk deletes use the same lookup.
            return Delete(entries);
        }

        /// <summary>
        ///     Deletes a list of blacklist entries starting from the list above!
        /// </summary>
        /// <param name="pblEntries">List of Blacklist entries to be deleted</param>
        /// <returns></returns>
        public virtual bool Delete(List<PersonalBlacklist> pblEntries)
        {
            _log.Info(">> Delete(Entries: [{0}]", pblEntries.Count);
            bool retStatus = true;

            foreach (var pblEntry in pblEntries)
            {
                // Each entry is resolved and lowercased the same way as in AddOrUpdate, so an
                // entry built with an address finds the row stored under its SID.
                var user = pblEntry.Id.UserId.Sid.ToLowerInvariant();
                var email = pblEntry.Id.EmailId.EmailAddress.ToLowerInvariant();
                if (user.Contains("@"))
                    user = _helper.GetSID(user);

                // An entry whose SID resolves empty makes the method return false at once;
                // deletions already committed for earlier entries remain, and later entries are
                // not processed.
                if (string.IsNullOrEmpty(user))
                    return false;
                user = user.ToLowerInvariant();

                // One transaction per entry, unlike the overload taking a list of addresses, so
                // earlier entries stay deleted if a later one fails.
                using (var dal = _dalFactory.OpenWithTransaction(false))
                {
                    try
                    {
                        IRepository<PersonalBlacklist> repo = dal.GetRepositoryFor<PersonalBlacklist>();
                        PersonalBlacklist entry = repo.FirstOrDefault(x => x.Id.UserId.Sid.Equals(user) &&
                                                                           x.Id.EmailId.EmailAddress.Equals(email));
                        if (entry != null)
                        {
                            repo.Delete(entry);
                        }

                        dal.Commit();
                    }
                    catch (Exception e)
                    {
                        _log.Error("Failed to delete from database. Error Message: " + e.Message);
                        _log.Error("Full Details: {0}", e);
                        dal.Rollback();
                        retStatus = false;
                    }
                }
            }
            _log.Info("<< Delete({0})", retStatus ? "TRUE" : "FALSE");
            return retStatus;
        }

        /// <summary>
        ///     This function checks if an email is blacklisted for a specific user.
        /// </summary>
        /// <param name="user">user email(SMTP) address, SID or PublicEveryone</param>
        /// <param name="emailToCheck">email addess to check if it's blacklisted.</param>
        /// <returns>Return true only if the given email is black listed.</returns>
        public bool IsEmailBlacklisted(string user, string emailToCheck)
        {
            // Wildcard patterns are checked by default.
            return IsEmailBlacklisted(user, emailToCheck, true);
        }

        /// <summary>
        ///     This function checks if an email is blacklisted for a specific user.
        /// </summary>
        /// <param name="user">user email(SMTP) address, SID or PublicEveryone</param>
        /// <param name="emailToCheck">email addess to check if it's blacklisted.</param>
        /// <returns>Return true only if the given email is black listed.</returns>
        public bool IsEmailBlacklisted(string user, string emailToCheck, bool wildCardCheck)
        {
            _log.Info(">> IsEmailBlacklisted({0}, {1}, {2})", user, emailToCheck, wildCardCheck);
            // Empty input returns false without any database access.
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(emailToCheck))
                return false;
            bool retValue = false;
            user = user.ToLowerInvariant();
            emailToCheck = emailToCheck.ToLowerInvariant();
            if (user.Contains("@"))
                user = _helper.GetSID(user);
            if (string.IsNullOrEmpty(user))
                return false;
            user = user.ToLowerInvariant();

            try
            {
                // A plain read, so no transaction is opened.
                using (var dal = _dalFactory.OpenWithoutTransaction(false))
                {
                    var repo = dal.GetRepositoryFor<PersonalBlacklist>();
                    // The user row is looked up first; an unknown user has no blocklist, so the
                    // result stays false.
                    var userDetails = dal.GetRepositoryFor<User>().FirstOrDefault(x => x.Sid.Equals(user));
                    if (userDetails != null)
                    {
                        // An address never stored skips the exact check but can still match a
                        // wildcard pattern below.
                        var emailDetails = dal.GetRepositoryFor<Email>().FirstOrDefault(x => x.EmailAddress.Equals(emailToCheck));
                        if (emailDetails != null)
                        {
                            // The exact check compares the ids of both key parts.
                            retValue = repo.FirstOrDefault(x => x.Id.EmailId.EmailID == emailDetails.EmailID
                                                            && x.Id.UserId.UserId == userDetails.UserId) != null;
                        }
                        if (!retValue && wildCardCheck)
                        {
                            // Each address this user blocked becomes a LIKE pattern by replacing
                            // "*" with "%", and the checked address is tested against it. Example:
                            // a stored "*@host" becomes "%@host", which matches "anyone@host".
                            var wildCard = repo.Where(x => SqlMethods.Like(emailToCheck,
                                x.Id.EmailId.EmailAddress.Replace("*", "%"))
                                && x.Id.UserId.UserId == userDetails.UserId)
                                .Select(x => x.Id.EmailId.EmailID);
                            // A single matching pattern is enough to report the address as
                            // blocked.
                            if (wildCard.Any())
                                retValue = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("Failed while getting data from database. Error Message: " + e.Message);
                _log.Error("Full Details: {0}", e);
                // Any database error is reported as not blocked.
                retValue = false;
            }

            _log.Info("<< IsEmailBlacklisted({0})", retValue ? "TRUE" : "FALSE");
            return retValue;
        }

        /// <summary>
        ///     Func to get all users in personal blacklist DB.
        /// </summary>
        /// <returns>List of SID.</returns>
        public List<string> GetBlacklistSIDs()
        {
            _log.Info(">> GetBlacklistSIDs()");

            List<string> retlist = new List<string>();

            using (var dal = _dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    // Distinct SIDs across all rows; on error the empty list created above is
                    // returned.
                    retlist = dal.GetRepositoryFor<PersonalBlacklist>().Select(x => x.Id.UserId.Sid).Distinct().ToList();
                }
                catch (Exception e)
                {
                    _log.Error("Failed while getting data from database. Error Message: " + e.Message);
                    _log.Error("Full Details: {0}", e);
                }
            }

            _log.Info("<< GetBlacklistSIDs(Count: {0})", retlist.Count);
            return retlist;
        }

        /// <summary>
        ///     Func to get all blacklisted emails for given user
        /// </summary>
        /// <param name="user">email/name of user.</param>
        /// <returns>List of strings of blacklisted emails.</returns>
        public List<string> GetBlacklistedEmails(string user)
        {
            _log.Info(">> GetBlacklistedEmails({0})", user);
            List<string> retList = new List<string>();

            // An unresolved address returns the empty list without opening a connection.
            if (user.Contains("@"))
                user = _helper.GetSID(user);
            if (string.IsNullOrEmpty(user))
                return retList;
            user = user.ToLowerInvariant();
            using (var dal = _dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    // Returns the stored addresses, including any wildcard patterns, unchanged.
                    retList = dal.GetRepositoryFor<PersonalBlacklist>().Where(x => x.Id.UserId.Sid.Equals(user)).Select(x => x.Id.EmailId.EmailAddress).ToList();
                }
                catch (Exception e)
                {
                    _log.Error("Failed while getting data from database. Error Message: " + e.Message);
                    _log.Error("Full Details: {0}", e);
                }
            }

            _log.Info("<< GetBlacklistedEmails(Count: {0})", retList.Count);
            return retList;
        }

        /// <summary>
        ///     Gets all blacklist entries in personal blacklist DB.
        /// </summary>
        /// <returns> Returns an dictionary with a list of blacklisted emails for each user.</returns>
        public Dictionary<string, List<string>> GetBlacklistedEmails(int pageNumber, int pageSize)
        {
            _log.Info(">> GetBlacklistedEmails({0}, {1})", pageNumber, pageSize);

            Dictionary<string, List<string>> retValue = new Dictionary<string, List<string>>();

            using (var dal = _dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    // All distinct SIDs are loaded into memory first, and paging is done by the
                    // loop below; pageNumber counts from 1.
                    List<string> sids =
                        dal.GetRepositoryFor<PersonalBlacklist>().Select(x => x.Id.UserId.Sid).Distinct().ToList();

                    // Example: pageNumber 2 and pageSize 5 skip the first 5 SIDs and then collect
                    // up to 5 more, with one extra query per SID for its addresses.
                    foreach (var sid in sids.Skip((pageNumber - 1) * pageSize))
                    {
                        List<string> emails =
                           dal.GetRepositoryFor<PersonalBlacklist>().Where(x => x.Id.UserId.Sid.Equals(sid)).Select(x=> x.Id.EmailId.EmailAddress).ToList();

                        retValue.Add(sid, emails);

                        // The check follows the Add, so the page holds at most pageSize users.
                        if (retValue.Count >= pageSize)
                            break;
                    }
                }
                catch (Exception e)
                {
                    _log.Error("Failed while getting data from database. Error Message: " + e.Message);
                    _log.Error("Full Details: {0}", e);
                }
            }

            _log.Info("<< GetBlacklistedEmails(Count: {0})", retValue.Count);
            return retValue;
        }

        public List<PersonalBlacklist> GetPersonalBlacklist(int pageNumber, int pageSize)
        {
            _log.Info(">> GetPersonalBlacklistEmails(Page {0}, Size {1})", pageNumber, pageSize);

            var retValue = new List<PersonalBlacklist>();

            using (var dal = _dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    // Ordering by SID gives the rows a fixed order so consecutive pages do not
                    // overlap; Take fetches every row up to the end of the requested page.
                    var ret = dal.GetRepositoryFor<PersonalBlacklist>()
                        .OrderBy(x => x.Id.UserId.Sid) // This is needed
                        .Select(x => new PersonalBlacklist(x.Id.EmailId.EmailAddress, x.Id.UserId.Sid)) // Select only what is needed
                        .Take(pageNumber*pageSize);

                    retValue = ret.ToList(); // Execution is deferred until here

                    // Earlier pages are dropped in memory. Example: pageNumber 3 and pageSize 10
                    // fetch 30 rows and remove the first 20, leaving rows 21 to 30; with only 25
                    // rows, Math.Min still removes 20 and leaves 5.
                    retValue.RemoveRange(0, Math.Min(retValue.Count, (pageNumber - 1) * pageSize));
                }
                catch (Exception e)
                {
                    _log.Error("Failed while getting data from database. Error Message: " + e.Message);
                    _log.Error("Full Details: {0}", e);
                }
            }
            _log.Info("<< GetBlacklistedEmails(Count: {0})", retValue.Count);
            return retValue;
        }

        /// <summary>
        ///     Func to get all blacklisted emails for given user.
        /// </summary>
        /// <param name="user">email/name of user.</param>
        /// <returns>List of strings of blacklisted emails.</returns>
        public List<string> GetBlacklistedEmails(string user, int pageNumber, int pageSize)
        {
            _log.Info(">> GetBlacklistedEmails({0}, {1}, {2}", user, pageNumber, pageSize);
            List<string> retList = new List<string>();

            // An unresolved address returns the empty list without opening a connection.
            if (user.Contains("@"))
                user = _helper.GetSID(user);
            if (string.IsNullOrEmpty(user))
                return retList;
            user = user.ToLowerInvariant();

            using (var dal = _dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    // Ordering by email id keeps a user's pages in a stable order; rows up to the
                    // end of the requested page are fetched, then trimmed below.
                    IEnumerable<string> retValue =
                        dal.GetRepositoryFor<PersonalBlacklist>().Where(x => x.Id.UserId.Sid.Equals(user))
                            .OrderBy(x => x.Id.EmailId.EmailID)
                            .Select(x => x.Id.EmailId.EmailAddress)
                            .Take(pageNumber*pageSize);
                    retList = retValue.ToList(); // Execution is deferred until here
                    // Example: pageNumber 1 removes nothing and returns the first pageSize
                    // addresses; pageNumber 2 drops those and keeps the next ones.
                    retList.RemoveRange(0, Math.Min(retList.Count, (pageNumber - 1) * pageSize));
                }
                catch (Exception e)
                {
                    _log.Error("Failed while getting data from database. Error Message: " + e.Message);
                    _log.Error("Full Details: {0}", e);
                }
            }

            _log.Info("<< GetBlacklistedEmails(Count: {0}", retList.Count);
            return retList;
        }

        /// <summary>
        ///     Gets the Total number of entries in Personal Blacklist DataBase.
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfBlacklistedEmails()
        {
            _log.Info(">> GetNumberOfBlacklistedEmails()");
            int retValue = 0;

            using (var dal = _dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    // Counts every row across all users; on error the result stays 0.
                    retValue = dal.GetRepositoryFor<PersonalBlacklist>().Count();
                }
                catch (Exception e)
                {
                    _log.Error("Failed while getting data from database. Error Message: " + e.Message);
                    _log.Error("Full Details: {0}", e);
                }
            }

            _log.Info("<< GetNumberOfBlacklistedEmails({0})", retValue);
            return retValue;
        }

        /// <summary>
        ///     Gets the number of entries in Personal Blacklist DataBase for the given user.
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfBlacklistedEmails(string user)
        {
            _log.Info(">> GetNumberOfBlacklistedEmails({0})", user);
            int retValue = 0;

            // An unresolved address yields 0 without opening a connection.
            if (user.Contains("@"))
                user = _helper.GetSID(user);
            if (string.IsNullOrEmpty(user))
                return retValue;
            user = user.ToLowerInvariant();

            using (var dal = _dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    // Counts only the rows stored under this SID, wildcard patterns included.
                    retValue = dal.GetRepositoryFor<PersonalBlacklist>()
                        .Where(x => x.Id.UserId.Sid.Equals(user)).Count();
                }
                catch (Exception e)
                {
                    _log.Error("Failed while getting data from database. Error Message: " + e.Message);
                    _log.Error("Full Details: {0}", e);
                }
            }

            _log.Info("<< GetNumberOfBlacklistedEmails({0})", retValue);
            return retValue;
        }

        #endregion Public Functions
    }
}
