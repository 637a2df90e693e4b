using System;
using System.Security.Principal;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq.SqlClient;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Diagnostics;
using System.Data.Common;
using System.Reflection;
using MEC.Configuration.Base.ControlLists;
using ZalriNia.Logger;


namespace ZalriNia.ControlLists.Personal.Whitelist
{

    /// <summary>
    /// DB Handler Class for PersonalWhitelist to manage Personal Whitelist Database activities
    /// Implements IPWL_DBHandler interface
    /// which permits this class module to be exposed to other process i.e U.I/Email Processor/IIS Services
    /// </summary>
    ///

    [Guid("5C09EA47-9BA9-4257-9DFF-4A1F6F85CAF6")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class CPWL_DBHandler : IPWL_DBHandler, IDBHandler, IDisposable, IManagedDbHandler<PersonalWhitelist>
    {
        /// <summary>
        /// ComVisible with ClassInterfaceType.None, so COM clients reach this class only through
        /// the interfaces it implements.
        /// </summary>
        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.PWL");

        private CDALFactory _dalFactory;
        private CHelperClass _helper;
        private string _dbPath;

        #region Constructors and Destructors

        /// <summary>
        /// Constructor
        /// </summary>
        public CPWL_DBHandler()
        {
            // The constructor only logs. Init must run before any other call, because _dalFactory
            // and _helper stay null until then.
            _log.Info("=================== PersonalWhiteList ===================");
            _log.Info("Product Version: " + FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion +
                "File Vesion: " + FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion);
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~CPWL_DBHandler()
        {
            // The finalizer releases the DAL factory if Dispose was never called.
            CleanUp();
            _log.Info("===============================================================");
        }

        /// <summary>
        /// Constructor for Unit Testing
        /// </summary>
        /// <param name="dal"></param>
        internal CPWL_DBHandler(IDataAccessLayer dal)
        {
        }

        public void Dispose()
        {
            CleanUp();
        }
        public void CleanUp()
        {
            // The check makes repeated CleanUp calls harmless. Finalization is suppressed only
            // when a factory was actually released.
            if (_dalFactory != null)
            {
                _dalFactory.Dispose();
                _dalFactory = null;

                GC.SuppressFinalize(this);
            }
        }
        #endregion

        #region Database Management methods

        /// <summary>
        /// Init method to be called to initalize the API to create/open
        /// and enable the Database to use 
        /// <param name="dbPath">The database path</param>
        /// <returns></returns>
        /// </summary>
        public bool Init(string dbPath)
        {
            // _dbPath is kept because AddOrUpdate opens the personal blacklist on the same path.
            _dbPath = dbPath;
            _dalFactory = new CDALFactory();
            _helper = new CHelperClass(_log);

            return _dalFactory.Init(dbPath);
        }

        #endregion
        #region Whitelist methods

        public virtual bool Add(string user, string emailToWhitelist)
        {
            return AddOrUpdate(new PersonalWhitelist(emailToWhitelist, user));
        }

        /// <summary>
        /// Add method to add an email address to whitelist
        /// <param name="user">User SID or email. Uses the E-mail SID if null.</param>
        /// <param name="emailList">List of Email address to add to whitelist</param>
        /// <param name="numWhitelisted">output parm to hold count of whitelisted records</param>
        /// <returns>Whitelist status</returns>
        /// </summary>
        public virtual bool Add(string user, string[] emailList, out int numWhitelisted)
        {
            // The count covers only entries whose AddOrUpdate returned true. The method itself
            // returns true even when every entry failed.
            numWhitelisted = 0;
            foreach (string item in emailList)
            {
                if (AddOrUpdate(new PersonalWhitelist(item, user)))
                {
                    ++numWhitelisted;
                }
            }
            return true;
        }

        /// <summary>
        /// Add/Update method to add/update an entry to the Personal WhiteList based upon the sender/Recipient
        /// and update whitelist status on the database
        /// </summary>
        /// <param name="pwlEntry">Whitelist Entry to be added / updated in the database</param>
        /// <returns>Update status</returns>
        public virtual bool AddOrUpdate(PersonalWhitelist pwlEntry)
        {
            var entries = new List<PersonalWhitelist>();
            entries.Add(pwlEntry);
            return AddOrUpdate(entries);
        }

        /// <summary>
        /// Add/Update method to add/update a list of entries to the Personal White List based upon the sender/Recipient
        /// and update whitelist status on the database
        /// </summary>
        /// <param name="pwlEntries">List of whitelist Entries to be added / updated in the database</param>
        /// <returns>Update status</returns>
        public virtual bool AddOrUpdate(List<PersonalWhitelist> pwlEntries)
        {
            bool status = true;
            // A whitelisted pair must not also be blacklisted, so each committed entry is removed
            // from the local personal blacklist below.
            var blacklist = new CDBFactory(SetupType.LocalNode).GetPersonalBlacklistDB();
            blacklist.Init(_dbPath);
            foreach (var pwlEntry in pwlEntries)
            {
                // The SID and address are stored lowercased. The lookups and deletes elsewhere
                // compare lowercased values against them.
                string user = pwlEntry.Id.UserId.Sid.ToLowerInvariant();
                string emailToWhitelist = pwlEntry.Id.EmailId.EmailAddress.ToLowerInvariant();
                _log.Debug("Add({0}, {1})", user, emailToWhitelist);
                var userEmail = "";
                // An address given as the user is resolved to a SID. The address is kept so a
                // newly created user record stores it.
                if (user.Contains("@"))
                {
                    userEmail = user;
                    user = _helper.GetSID(user).ToLowerInvariant();
                }
                // Each entry gets its own transaction, so one failed entry does not roll back the
                // ones already committed.
                using (var tx = _dalFactory.OpenWithTransaction(false))
                {
                    try
                    {
                        var userRepo = tx.GetRepositoryFor<User>();
                        var userDetails = userRepo.FirstOrDefault(x => x.Sid.ToLowerInvariant().Equals(user));
                        if (userDetails == null)
                        {
                            // User get inserted for the first time
                            if (String.IsNullOrWhiteSpace(userEmail))
                            {
                                userDetails = userRepo.Insert(new User() { Sid = user });
                            }
                            else
                            {
                                userDetails = userRepo.Insert(new User() { Sid = user, UserEmails = { userEmail } });
                            }
                        }

                        var emailRepo = tx.GetRepositoryFor<Email>();
                        var emailDetails = emailRepo.FirstOrDefault(x => x.EmailAddress.ToLowerInvariant().Equals(emailToWhitelist));
                        if (emailDetails == null)
                        {
                            // Email get inserted for the first time
                            emailDetails = emailRepo.Insert(new Email() { EmailAddress = emailToWhitelist });
                        }
                        tx.GetRepositoryFor<PersonalWhitelist>().InsertOrUpdate(new PersonalWhitelist() { Id = new PersonalWhitelistId() { EmailId = emailDetails, UserId = userDetails } });
                        tx.Commit();

                        // This runs after the commit. Its result is only logged and never changes
                        // the returned status.
                        _log.Debug("Deleteing from Blacklist... Success[{0}]", blacklist.Delete(userDetails.Sid, emailDetails.EmailAddress));

                    }
                    catch (NHibernate.NonUniqueObjectException)
                    {
                        _log.Warn("Entry already exists");
                        tx.Rollback();
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Failed to update database. Error Message: " + ex.Message);
                        _log.Error("Full Details: {0}", ex.ToString());
                        tx.Rollback();

                        // Any other error makes the whole call return false, while later entries
                        // are still attempted.
                        status = false;
                    }
                }
            }
            _log.Info("<< Add({0})", status ? "TRUE" : "FALSE");
            return status;
        }

        public bool Add(IEnumerable<PersonalWhitelist> entries)
        {
            return AddOrUpdate(entries.ToList());
        }


        /// <summary>
        /// Delete method to delete all whitelisted email address in the database per user
        /// email address
        /// <param name="user"> User SID of User / Name / email address of the user</param>
        /// <returns>Delete status</returns>
        /// </summary>
        public virtual bool Delete(string user)
        {
            _log.Info(">> Delete({0})", user);
            bool blockListDeleteStatus = true;

            // An address is resolved to a SID first. An empty result aborts with false before the
            // database is opened.
            if (user.Contains("@"))
                user = _helper.GetSID(user);
            user = user.ToLowerInvariant();

            if (String.IsNullOrEmpty(user))
                return false;
            
            using (var tx = _dalFactory.OpenWithTransaction(false))
            {
                try
                {
                    // All of the user's entries are removed in one transaction: either all go or
                    // none do.
                    var repo = tx.GetRepositoryFor<PersonalWhitelist>();
                    var entries = repo.Where(x => x.Id.UserId.Sid.Equals(user));
                    if (entries != null)
                    {
                        foreach (var item in entries)
                        {
                            repo.Delete(item);
                        }
                    };
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    _log.Error("Failed to delete from database. Error Message: " + ex.Message);
                    _log.Error("Full Details: {0}", ex.ToString());
                    tx.Rollback();

                    blockListDeleteStatus = false;
                }
            }

            _log.Info("<< Delete({0})", blockListDeleteStatus ? "TRUE" : "FALSE");
            return blockListDeleteStatus;
        }

        /// <summary>
        /// Delete method to Delete a specified email address in the database per user
        /// <param name="user"> User SID of User / Name / email address of the user</param>
        /// <param name="email">Email address to be deleted from the database</param>
        /// <returns>Delete status</returns>
        /// </summary>
        public virtual bool Delete(string user, string email)
        {
            _log.Info(">> Delete({0}, {1})", user, email);
            bool blockListDeleteStatus = true;

            // Input validation: reject null, empty, or whitespace-only email
            if (String.IsNullOrWhiteSpace(user) || String.IsNullOrWhiteSpace(email))
            {
                _log.Warn("Delete aborted: user or email is null/empty/whitespace. user='{0}', email='{1}'", user, email);
                return false;
            }

            if (user.Contains("@"))
                user = _helper.GetSID(user);
            if (String.IsNullOrWhiteSpace(user))
            {
                _log.Warn("Delete aborted: SID resolution returned an empty value. user='{0}', email='{1}'", user, email);
                return false;
            }
            user = user.ToLowerInvariant();
            email = email.ToLowerInvariant();

            using (var tx = _dalFactory.OpenWithTransaction(false))
            {
                try
                {
                    var personalWhitelistRepo = tx.GetRepositoryFor<PersonalWhitelist>();
                    var entryDetails = personalWhitelistRepo.FirstOrDefault(x => x.Id.UserId.Sid.Equals(user) && x.Id.EmailId.EmailAddress.Equals(email));
                    // A missing entry is only logged. The transaction still commits and the call
                    // returns true.
                    if (entryDetails != null)
                    {
                        personalWhitelistRepo.Delete(entryDetails);
                    }
                    else
                    {
                        _log.Warn("Delete: no matching entry found for user='{0}', email='{1}'", user, email);
                    }
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    _log.Error("Failed to delete from database. Error Message: " + ex.Message);
                    _log.Error("Full Details: {0}", ex.ToString());
                    tx.Rollback();

                    blockListDeleteStatus = false;
                }
            }

            _log.Info("<< Delete({0})", blockListDeleteStatus ? "TRUE" : "FALSE");
            return blockListDeleteStatus;
        }

        /// <summary>
        /// Delete method to delete a list of email address     from the database per user
        /// <param name="user"> User SID of User / Name / email address of the user</param>
        /// <param name="emailsToDelete">List of Email address to be deleted from the database</param>
        /// <returns>Delete status</returns>
        /// </summary>
        public virtual bool Delete(string user, List<string> emailsToDelete)
        {
            // Addresses are lowercased to match how AddOrUpdate stores them.
            var lowercaseEmails = emailsToDelete.Select(x=>x.ToLowerInvariant()).ToList();
            bool blockListDeleteStatus = true;
            _log.Info(">> Delete({0}, {1})", user, lowercaseEmails.Count);
            if (user.Contains("@"))
                user = _helper.GetSID(user);
            if (String.IsNullOrEmpty(user))
                return false;
            user = user.ToLowerInvariant();

            using (var tx = _dalFactory.OpenWithTransaction(false))
            {
                try
                {
                    // All addresses share one transaction, so an error rolls back every delete in
                    // this call. Addresses with no entry are skipped.
                    var repo = tx.GetRepositoryFor<PersonalWhitelist>();
                    foreach (var email in lowercaseEmails)
                    {
                        var details = repo.FirstOrDefault(x => x.Id.UserId.Sid.Equals(user) && x.Id.EmailId.EmailAddress.Equals(email));
                        if (details != null)
                        {
                            repo.Delete(details);
                        }
                    }

                    tx.Commit();
                }
                catch (Exception ex)
                {
                    _log.Error("Failed to delete from database. Error Message: " + ex.Message);
                    _log.Error("Full Details: {0}", ex.ToString());
                    tx.Rollback();

                    blockListDeleteStatus = false;
                }
            }
            _log.Info("<< Delete({0})", blockListDeleteStatus ? "TRUE" : "FALSE");
            return blockListDeleteStatus;
        }

        /// <summary>
        /// Delete method to delete an entry from the Black/White List
        /// based upon the sender/Recipient User and email details and update Blocklist status on the database
        /// </summary>
        /// <param name="pwlEntry">Blocklist Entry to be deleted from the database</param>
        /// <returns>Delete status</returns>
        public virtual bool Delete(PersonalWhitelist pwlEntry)
        {
            var list = new List<PersonalWhitelist>();
            list.Add(pwlEntry);
            return Delete(list);
        }

        /// <summary>
        /// Delete method to delete a list of entries from the Black/White List
        /// based upon the sender/Recipient User and email details and updates Blocklist status on the database
        /// </summary>
        /// <param name="pwlEntries">List of Blocklist Entries to be deleted from the database</param>
        /// <returns>Delete status</returns>
        public virtual bool Delete(List<PersonalWhitelist> pwlEntries)
        {
            _log.Info(">> Delete(Entries: [{0}]", pwlEntries.Count);
            var blockListDeleteStatus = true;
            // Each entry is deleted in its own transaction.
            foreach (var blocklistEntry in pwlEntries)
            {
                var user = blocklistEntry.Id.UserId.Sid.ToLowerInvariant();
                var email = blocklistEntry.Id.EmailId.EmailAddress.ToLowerInvariant();
                if (user.Contains("@"))
                    user = _helper.GetSID(user);

                // An unresolvable user returns false at once. Earlier entries stay deleted and
                // later ones are not tried.
                if (String.IsNullOrEmpty(user))
                    return false;
                user = user.ToLowerInvariant();

                using (var tx = _dalFactory.OpenWithTransaction(false))
                {
                    try
                    {
                        var repo = tx.GetRepositoryFor<PersonalWhitelist>();
                        var details = repo.FirstOrDefault(x => x.Id.UserId.Sid.Equals(user) && x.Id.EmailId.EmailAddress.Equals(email));
                        if (details != null)
                        {
                            repo.Delete(details);
                        }
                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Failed to delete from database. Error Message: " + ex.Message);
                        _log.Error("Full Details: {0}", ex.ToString());
                        tx.Rollback();

                        blockListDeleteStatus = false;
                    }
                }
            }
            _log.Info("<< Delete({0})", blockListDeleteStatus ? "TRUE" : "FALSE");
            return blockListDeleteStatus;
        }

        /// <summary>
        /// Method to check whether Personalized White list Component is enabled or not
        /// <returns>Enabled status</returns>
        /// </summary>
        public virtual bool GetIsPersonalWhitelistEnabled()
        {
            _log.Info(">> GetIsPersonalWhitelistEnabled ?");
            // The default is true when the table has no row. Only the first row is read.
            bool isEnabled = true;

            try
            {
                CHelper.AntispamConfigAccessLayer.HandleAntiSpamDbCommand(command =>
                {
                    command.CommandText = "SELECT [pwl_enabled] FROM [tb_personal_wlbl]";
					using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                            isEnabled = CHelper.RemotingHelper.GetBooleanDBValue(Convert.ToInt32(reader["pwl_enabled"]));
                    }
                });
            }
            catch (Exception ex)
            {
                _log.Error("Error Occured while updating database. Error Message: " + ex.Message);
                _log.Error("Full Error Details: {0}", ex.ToString());
                // Unlike the other readers, this method rethrows instead of returning a default.
                throw;
            }

            _log.Info(string.Format("<< GetIsPersonalWhitelistEnabled ? {0}", isEnabled));
            return isEnabled;
        }

        /// <summary>
        /// Method to Enable or Disable Personal Whitelist Component
        /// <param name="isWhitelistEnabled"/> Boolean value to check whether need to enable or disable personalised Whitelist
        /// <returns>Enabled Status </returns>
        /// </summary>
        public virtual bool Update(bool isWhitelistEnabled)
        {
            _log.Info(">> Update(isWhitelistEnabled: {0})", isWhitelistEnabled);
            bool status = true;

            try
            {
                CHelper.AntispamConfigAccessLayer.HandleAntiSpamDbCommand(command =>
                {
                    var enableParam = command.CreateParameter();
                    enableParam.DbType = DbType.Int32;
                    enableParam.ParameterName = "@IsPersonalizedWhitelistEnabled";
                    enableParam.Value = CHelper.RemotingHelper.GetIntDBValue(isWhitelistEnabled);
                    // The UPDATE has no WHERE clause, so it sets the flag on every row of the
                    // table.
                    command.CommandText = "UPDATE [tb_personal_wlbl] SET [pwl_enabled] = ?";
                    command.Parameters.Add(enableParam);
                    command.ExecuteNonQuery();
                });
            }
            catch (Exception ex)
            {
                _log.Error("Error Occured while updating database. Error Message: " + ex.Message);
                _log.Error("Full Error Details: {0}", ex.ToString());
                status = false;
            }

            _log.Info("<< Update({0})", status.ToString());
            return status;
        }

        /// <summary>
        /// IsEmailWhitelisted method to check whether the email under
        /// question is in white listed or not
        /// </summary>
        /// <param name="user">User Email address or User SID</param>
        /// <param name="emailToCheck">Email Address to be check whether in white list or not</param>
        /// <returns>check status</returns>
        public bool IsEmailWhitelisted(string user, string emailToCheck)
        {
            // Wildcard matching is on by default.
            return IsEmailWhitelisted(user, emailToCheck, true);
        }

        /// <summary>
        /// IsEmailWhitelisted method to check whether the email under
        /// question is in white listed or not
        /// Overloaded function to avoid wildcard check over here
        /// </summary>
        /// <param name="user">User Email address or User SID</param>
        /// <param name="emailToCheck">Email Address to be check whether in white list or not</param>
        /// <param name="wildCardCheck">true - if need to check in wildcard false - otherwise</param>
        /// <returns>check status</returns>
        public bool IsEmailWhitelisted(string user, string emailToCheck, bool wildCardCheck)
        {
            _log.Info(">> IsEmailWhitelisted({0}, {1}, {2})", user, emailToCheck, wildCardCheck);
            // A null or empty user or address is reported as not whitelisted.
            if (String.IsNullOrEmpty(user) || String.IsNullOrEmpty(emailToCheck))
                return false;
            bool whitelistStatus = false;
            var userEmail = "";
            user = user.ToLowerInvariant();
            emailToCheck = emailToCheck.ToLowerInvariant();

            try
            {

                using (var tx = _dalFactory.OpenWithoutTransaction(false))
                {
                    User userDetails = null;
                    var personalWhitelistRepo = tx.GetRepositoryFor<PersonalWhitelist>();

                    // An address is looked up first among the stored user addresses. Only if no
                    // user holds it is it resolved to a SID.
                    if (user.Contains("@"))
                    {
                        userEmail = user;
                        userDetails = tx.GetRepositoryFor<User>().Where(x => x.UserEmails.Contains(userEmail)).FirstOrDefault();
                        if (userDetails == null)
                        {
                            user = _helper.GetSID(user);
                            if (user != null)
                                user = user.ToLowerInvariant();
                        }
                    }
                    else if (String.IsNullOrEmpty(user))
                    {
                        return false;
                    }

                    if (userDetails == null)
                    {
                        userDetails = tx.GetRepositoryFor<User>().FirstOrDefault(x => x.Sid.Equals(user));
                    }

                    if (userDetails != null)
                    {
                        // Add userEmail to user if not present
                        if (!String.IsNullOrEmpty(userEmail) && !(user.Equals(userEmail)))
                        {
                            userDetails.UserEmails.Add(userEmail);
                            tx.GetRepositoryFor<User>().Update(userDetails);
                            tx.Commit();
                        }

                        // Check for the user present in whitelist
                        var emailDetails = tx.GetRepositoryFor<Email>().FirstOrDefault(x => x.EmailAddress.Equals(emailToCheck));
                        if (emailDetails != null)
                        {
                            // An exact match on address and user is tried before any wildcard
                            // match.
                            whitelistStatus = personalWhitelistRepo.FirstOrDefault(x => x.Id.EmailId.EmailID == emailDetails.EmailID && x.Id.UserId.UserId == userDetails.UserId) == null ? false : true;
                        }

                        // check if can be resolved using wild card
                        if (!whitelistStatus && wildCardCheck)
                        {
                            var tmpWildDetails = personalWhitelistRepo.Where(x => SqlMethods.Like(emailToCheck, x.Id.EmailId.EmailAddress.Replace("*", "%")) && x.Id.UserId.UserId == userDetails.UserId).Select(x => x.Id.EmailId.EmailID);
                            if (tmpWildDetails.Any())
                            {
                                whitelistStatus = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed while getting data from database. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
                // Any error, including one from the address update above, is reported as not
                // whitelisted.
                whitelistStatus = false;
            }
            _log.Info("<< IsEmailWhitelisted({0})", whitelistStatus ? "TRUE" : "FALSE");
            return whitelistStatus;
        }

        /// <summary>
        /// GetWhitelistSIDs method to retrieve all unique whitelist user being tagged
        /// </summary>
        /// <returns>unique Whitelist SIDs</returns>
        public List<string> GetWhitelistSIDs()
        {
            _log.Info(">> GetWhitelistSIDs()");
            var whitelistbySID = new List<string>();
            using (var tx = _dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    // On a database error, the empty list is returned after logging.
                    whitelistbySID = tx.GetRepositoryFor<PersonalWhitelist>()
                       .Select(x => x.Id.UserId.Sid)
                       .Distinct()
                       .ToList();
                }
                catch (Exception ex)
                {
                    _log.Error("Failed while getting data from database. Error Message: " + ex.Message);
                    _log.Error("Full Details: {0}", ex.ToString());
                }
            }

            _log.Info("<< GetWhitelistSIDs(Count: {0})", whitelistbySID.Count);
            return whitelistbySID;
        }

        /// <summary>
        /// GetWhitelistedEmails method to get white  listed email of the user specified
        /// </summary>
        /// sid of the user needs to be specified
        /// <param name="user">User sid</param>
        /// <returns>list of white listed from the database</returns>
        public List<string> GetWhitelistedEmails(string user)
        {
            _log.Info(">> GetWhitelistedEmails({0})", user);
            var whitelistedEmails = new List<string>();
            if (user.Contains("@"))
            {
                user = _helper.GetSID(user);
            }
            // A user that resolves to nothing yields an empty list without a query.
            if (String.IsNullOrEmpty(user))
                return whitelistedEmails;

            user = user.ToLowerInvariant();
            using (var tx = _dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    whitelistedEmails = tx.GetRepositoryFor<PersonalWhitelist>()
                        .Where(x => x.Id.UserId.Sid.Equals(user))
                        .Select(x => x.Id.EmailId.EmailAddress)
                        .ToList();
                }
                catch (Exception ex)
                {
                    _log.Error("Failed while getting data from database. Error Message: " + ex.Message);
                    _log.Error("Full Details: {0}", ex.ToString());
                }
            }
            _log.Info("<< GetWhitelistedEmails(Count: {0})", whitelistedEmails.Count);
            return whitelistedEmails;
        }
        public Dictionary<string, List<string>> GetWhitelistedEmails(int pageNumber, int pageSize)
        {
            _log.Info(">> GetWhitelistedEmails({0}, {1})", pageNumber, pageSize);
            var whitelistedEmails = new Dictionary<string, List<string>>();
            using (var tx = _dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    // pageNumber is 1-based. The first pageNumber*pageSize SIDs are taken and the
                    // earlier pages are cut off. For example, page 3 of size 10 keeps SIDs 21 to
                    // 30.
                    var sids = tx.GetRepositoryFor<PersonalWhitelist>()
                        .Select(x => x.Id.UserId.Sid)
                        .Distinct()
                        .OrderBy(x => x)
                        .Take(pageNumber * pageSize)
                        .ToList();
                    // Math.Min covers a short last page. With 25 SIDs, page 3 of size 10 drops 20
                    // and keeps 5. With 15, it drops all 15 and returns an empty page.
                    sids.RemoveRange(0, Math.Min(sids.Count, (pageNumber - 1) * pageSize));
                    foreach (var sid in sids)
                    {
                        // Each SID on the page costs one more query in the same session.
                        var emails = tx.GetRepositoryFor<PersonalWhitelist>()
                            .Where(x => x.Id.UserId.Sid.Equals(sid))
                            .Select(x => x.Id.EmailId.EmailAddress)
                            .ToList();
                        whitelistedEmails.Add(sid, emails);
                    }
                }
                catch (Exception ex)
                {
                    // A failure partway returns the SIDs already collected.
                    _log.Error("Failed while getting data from database. Error Message: " + ex.Message);
                    _log.Error("Full Details: {0}", ex.ToString());
                }
            }
            _log.Info("<< GetWhitelistedEmails(Count: {0})", whitelistedEmails.Count);
            return whitelistedEmails;
        }

        /// <summary>
        /// GetPersonalWhitelist method to get white listed email
        /// </summary>
        /// <param name="pageNumber">page number</param>
        /// <param name="pageSize">Total number of records returned</param>
        /// <returns>list of white listed</returns>
        public List<PersonalWhitelist> GetPersonalWhitelist(int pageNumber, int pageSize)
        {
            _log.Info(">> GetPersonalWhitelistEmails(Page {0}, Size {1})", pageNumber, pageSize);
            List<PersonalWhitelist> whitelistedEmails = new List<PersonalWhitelist>();
            using (var tx = _dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    // The ordering by SID gives the pages a fixed sequence. Paging counts entries,
                    // so one user's entries can span two pages.
                    whitelistedEmails = tx.GetRepositoryFor<PersonalWhitelist>().OrderBy(x => x.Id.UserId.Sid)
                        .Select(x => new PersonalWhitelist(x.Id.EmailId.EmailAddress, x.Id.UserId.Sid))
                        .Take(pageNumber * pageSize)
                        .ToList();
                    // pageNumber 0 makes the count here negative. RemoveRange then throws, and the
                    // catch returns an empty list.
                    whitelistedEmails.RemoveRange(0, Math.Min(whitelistedEmails.Count, (pageNumber - 1) * pageSize));
                }
                catch (Exception ex)
                {
                    _log.Error("Failed while getting data from database. Error Message: " + ex.Message);
                    _log.Error("Full Details: {0}", ex.ToString());
                }
            }
            _log.Info("<< GetWhitelistedEmails(Count: {0})", whitelistedEmails.Count);
            return whitelistedEmails;
        }

        /// <summary>
        /// GetWhitelistedEmails method to get white listed email of certiain
        /// no of records based upon the paging data
        /// </summary>
        /// <param name="user">User SID or email</param>
        /// <param name="pageNumber">page number</param>
        /// <param name="pageSize">Total number of records returned</param>
        /// <returns>list of white listed</returns>
        public List<string> GetWhitelistedEmails(string user, int pageNumber, int pageSize)
        {
            _log.Info(">> GetWhitelistedEmails({0}, {1}, {2}", user, pageNumber, pageSize);
            List<string> whitelistedEmails = new List<string>();
            if (user.Contains("@"))
            {
                user = _helper.GetSID(user);
            }
            if (String.IsNullOrEmpty(user))
                return whitelistedEmails;

            user = user.ToLowerInvariant();
            using (var tx = _dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    // Ordering by the email's ID keeps the page boundaries stable between calls.
                    // The paging is the same as GetPersonalWhitelist.
                    whitelistedEmails = tx.GetRepositoryFor<PersonalWhitelist>().Where(x => x.Id.UserId.Sid.Equals(user)).OrderBy(x => x.Id.EmailId.EmailID)
                        .Select(x => x.Id.EmailId.EmailAddress)
                        .Take(pageNumber * pageSize)
                        .ToList();
                    whitelistedEmails.RemoveRange(0, Math.Min(whitelistedEmails.Count, (pageNumber - 1) * pageSize));
                }
                catch (Exception ex)
                {
                    _log.Error("Failed while getting data from database. Error Message: " + ex.Message);
                    _log.Error("Full Details: {0}", ex.ToString());
                }
            }
            _log.Info("<< GetWhitelistedEmails(Count: {0}", whitelistedEmails.Count);
            return whitelistedEmails;
        }
        public int GetNumberOfWhitelistedEmails()
        {
            _log.Info(">> GetNumberOfWhitelistedEmails()");

            int count = 0;

            using (var tx = _dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    // On a database error, the count is 0.
                    count = tx.GetRepositoryFor<PersonalWhitelist>().Count();
                }
                catch (Exception ex)
                {
                    _log.Error("Failed while getting data from database. Error Message: " + ex.Message);
                    _log.Error("Full Details: {0}", ex.ToString());
                }
            }

            _log.Info("<< GetNumberOfWhitelistedEmails({0})", count);
            return count;
        }

        public int GetNumberOfWhitelistedEmails(string user)
        {
            _log.Info(">> GetNumberOfWhitelistedEmails({0})", user);

            int count = 0;

            // Unlike the other per-user readers, an empty resolved SID is not checked here.
            if (user.Contains("@"))
            {
                user = _helper.GetSID(user);
            }
            user = user.ToLowerInvariant();

            using (var tx = _dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    count = tx.GetRepositoryFor<PersonalWhitelist>()
                        .Where(x => x.Id.UserId.Sid.Equals(user))
                        .Count();
                }
                catch (Exception ex)
                {
                    _log.Error("Failed while getting data from database. Error Message: " + ex.Message);
                    _log.Error("Full Details: {0}", ex.ToString());
                }
            }

            _log.Info("<< GetNumberOfWhitelistedEmails({0})", count);
            return count;
        }

        #endregion
    }
}
