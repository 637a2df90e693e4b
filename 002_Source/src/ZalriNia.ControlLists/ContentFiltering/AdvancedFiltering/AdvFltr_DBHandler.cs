/*
 * Stores and edits content filtering rules and the users attached to them, through a data access
 * layer opened on the database path given to Init. Init must run before any other instance method,
 * because every public operation uses the layer it creates. Each operation opens the layer, looks
 * up a rule by display name ignoring case, changes it, commits only when something was changed,
 * and closes the layer in a finally block. Exceptions are logged and turned into a false result or
 * a default value, so callers see no exceptions. When a user ID contains "@", a separate SMTP user
 * handler opened on the same path turns it into a stored user ID, and turns stored IDs back into
 * addresses on read.
 */
namespace ZalriNia.ControlLists.ContentFiltering.AdvancedFiltering
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;

    using ZalriNia.ControlLists.SmtpUser;
    using ZalriNia.Logger;

    using MEC.Configuration.Base.ContentFilteringRules;

    /// <summary>
    /// Handles the manipulation of the Advanced Content Filtering rules and users.
    /// </summary>
    public class CAdvFltr_DBHandler : IDisposable
    {
        /// <summary>
        /// Logger for ACF.
        /// </summary>
        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.AdvancedFiltering");

        /// <summary>
        /// Initializes a new instance of the <see cref="CAdvFltr_DBHandler"/> class.
        /// </summary>
        public CAdvFltr_DBHandler()
        {
            // Log Zalrinia.ControlLists version
            _log.Info("=================== Advanced Content Filtering ===================");
            // Both values are read from the version resource of the file that holds the executing
            // assembly, so they describe this library and not the host process.
            _log.Info("Product Version: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion + "File Vesion: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="CAdvFltr_DBHandler"/> class.
        /// </summary>
        ~CAdvFltr_DBHandler()
        {
            // The layer is null when Init was never called, so the check avoids a
            // NullReferenceException during finalization.
            if (this._acfDal != null)
            {
                this._acfDal.Dispose();
            }

            _log.Info("===============================================================");
        }

        /// <summary>
        /// Data access layer created by Init and shared by every operation, each of which opens and
        /// closes it around its own work.
        /// </summary>
        private ICntFltrDataAccessLayer _acfDal;

        /// <summary>
        /// Kept so that each SMTP user handler created later can be initialised on the same
        /// database as the rules.
        /// </summary>
        private string _dbPath;

        /// <summary>
        /// Disposes of this instance of the <see cref="CAdvFltr_DBHandler"/> class.
        /// </summary>
        public void Dispose()
        {
            // Only releases the layer; the closing banner is logged by the finalizer, not here.
            if (this._acfDal != null)
            {
                this._acfDal.Dispose();
            }
        }

        /// <summary>
        /// Initialises the <see cref="CAdvFltr_DBHandler"/> class.
        /// </summary>
        /// <param name="dbPath">
        /// The path to the database.
        /// </param>
        /// <returns>
        /// True if initialisation is successful, false otherwise.
        /// </returns>
        public bool Init(string dbPath)
        {
            this._dbPath = dbPath;
            // A new layer replaces any earlier one on each call, so calling Init twice leaves the
            // first layer to the finalizer of that object, if it has one.
            this._acfDal = new CCntFltrDataAccessLayer();
            // The result of the layer's own Init is passed through, so a false here means the
            // other methods will work against a layer that did not start.
            return this._acfDal.Init(dbPath);
        }

        /// <summary>
        /// Add rule in the database.
        /// </summary>
        /// <param name="afRule">
        /// The advanced content filtering rule.
        /// </param>
        /// <returns>
        /// True if the rule was added, false otherwise.
        /// </returns>
        public virtual bool AddRule(AdvancedFiltering afRule)
        {
            // Shares its flow with DeleteRule; the flag selects insert over delete and also turns
            // on the path checks and priority assignment.
            return this.UpdateFilterTable(afRule, "AddRule", true);
        }

        /// <summary>
        /// Update rule in the database.
        /// </summary>
        /// <param name="afRule">
        /// The advanced content filtersing rule.
        /// </param>
        /// <returns>
        /// True if the rule was updated, false otherwise.
        /// </returns>
        public virtual bool UpdateRule(AdvancedFiltering afRule)
        {
            _log.Info(">> UpdateRule(Rule Name: [{0}])", afRule.DisplayName);
            bool returnValue = true;

            try
            {
                // The whole update runs between Open and the Close in the finally block, so a
                // failure at any step still releases the layer.
                this._acfDal.Open();
                IRepository<AdvancedFiltering> advancedFilteringTable = this._acfDal.GetRepositoryFor<AdvancedFiltering>();
                string ruleName = afRule.DisplayName;
                // When the rule is being renamed, the stored record is found by its previous name,
                // and UpdateRule then writes the new DisplayName onto it. The first check is
                // implied by the second, so a non-blank OldDisplayName is enough to select it.
                if (!string.IsNullOrEmpty(afRule.OldDisplayName) && !string.IsNullOrWhiteSpace(afRule.OldDisplayName))
                {
                    ruleName = afRule.OldDisplayName;
                }

                // The name match ignores case, so "Spam" and "SPAM" refer to the same stored rule.
                AdvancedFiltering ruleInDB = advancedFilteringTable.FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(ruleName.ToLowerInvariant()));
                var exchangeInfo = CHelper.GetExchangeInfo();
                // Internal scanning is forced off when ModExch is 0, or when it is 3 or more and
                // the server is not a mailbox server. For example, ModExch 3 on a non-mailbox
                // server saves ScanInternal as false whatever the caller sent.
                if (exchangeInfo.ModExch == 0 || (exchangeInfo.ModExch >= 3 && !exchangeInfo.IsMailboxServer))
                {
                    afRule.ScanInternal = false;
                }

                // When no rule matches, nothing is written and the method still returns true, so a
                // true result does not show that a rule changed.
                if (ruleInDB != null)
                {
                    // Copies the scalar fields only; the users of the stored rule are left as they
                    // are on this path.
                    UpdateRule(afRule, ruleInDB, advancedFilteringTable);
                    this._acfDal.Commit();
                }
            }
            catch (Exception e)
            {
                _log.Error("Failed to update database. Error Message: " + e.Message);
                _log.Error("Full Details: {0}", e.ToString());
                // The error is logged with both its message and the full exception text before the
                // failure is reported as false.
                returnValue = false;
            }
            finally
            {
                this._acfDal.Close();
            }
            
            _log.Info("<< UpdateRule({0})", returnValue.ToString());
            return returnValue;
        }

        /// <summary>
        /// Delete rule from the database.
        /// </summary>
        /// <param name="afRule">
        /// The advanced content filtering rule.
        /// </param>
        /// <returns>
        /// True if the rule was deleted, false otherwise.
        /// </returns>
        public virtual bool DeleteRule(AdvancedFiltering afRule)
        {
            // The record to delete is found by the DisplayName of the given object, so only its
            // name needs to match the stored rule.
            return this.UpdateFilterTable(afRule, "DeleteRule", false);
        }

        /// <summary>
        /// Updates the advanced filtering table (database).
        /// </summary>
        /// <param name="advancedFiltering">
        /// Advanced Filtering Object.
        /// </param>
        /// <param name="methodName">
        /// Name of the updating method (AddRule|DeleteRule).
        /// </param>
        /// <param name="isAddRule">
        /// True if user is adding the rule; False if deleting.
        /// </param>
        /// <returns>
        /// True if the database was updated; False otherwise.
        /// </returns>
        private bool UpdateFilterTable(AdvancedFiltering advancedFiltering, string methodName, bool isAddRule)
        {
            // A null rule throws at once and is not turned into false, because this check is
            // outside the try block.
            if (advancedFiltering == null)
            {
                throw new ArgumentNullException("advancedFiltering");
            }

            _log.Info(string.Format(">> {0}(Rule Name: [{1}])", methodName, advancedFiltering.DisplayName));
            bool returnValue = true;

            try
              {
                this._acfDal.Open();
                IRepository<AdvancedFiltering> advancedFilteringTable = this._acfDal.GetRepositoryFor<AdvancedFiltering>();
                // Looks the name up ignoring case, which makes an add of an existing name a no-op
                // instead of a duplicate.
                AdvancedFiltering ruleInDB = advancedFilteringTable.FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(advancedFiltering.DisplayName.ToLowerInvariant()));
                // Work runs only when adding a name that is absent or deleting a name that is
                // present. Otherwise nothing is committed and the result is still true.
                if ((isAddRule && ruleInDB == null) || (!isAddRule && ruleInDB != null))
                {
                    if (isAddRule)
                    {
                        // The log file and move folder are passed through the CHelper checks only
                        // on add; a delete stores nothing, so it skips them.
                        advancedFiltering.LogFile = CHelper.VerifyFilePath(advancedFiltering.LogFile, "AdvancedContentFiltering");

                        advancedFiltering.MoveToFolder = CHelper.VerifyFolderPath(advancedFiltering.MoveToFolder);

                        // The new rule is placed after all others: the nullable Max gives null on
                        // an empty table, so the first rule gets priority 1. With stored
                        // priorities 1, 2 and 5 the new rule gets 6.
                        advancedFiltering.Priority = (advancedFilteringTable.Max(x => (int?)x.Priority) ?? 0) + 1;
                        foreach (RuleUsers user in advancedFiltering.Users)
                        {
                            // Resetting each user's ID to 0 before the insert means the layer is
                            // given new user rows, never IDs copied from elsewhere.
                            user.ID = 0;
                        }
                    }

                    // Only the first user is checked for "@"; if it has one, every user in the
                    // list is converted, so the list is expected to hold either all addresses or
                    // all stored IDs.
                    if (advancedFiltering.Users.Count > 0 && advancedFiltering.Users[0].UserID.Contains("@"))
                    {
                        // The using block disposes the SMTP handler before the rule layer commits,
                        // even if a conversion throws.
                        using (CSmtpUser_DBHandler smtpUserDBHandler = new CSmtpUser_DBHandler())
                        {
                            smtpUserDBHandler.Init(this._dbPath);
                            foreach (RuleUsers user in advancedFiltering.Users)
                            {
                                user.UserID = smtpUserDBHandler.GetUserID(user.UserID);
                            }
                        }
                    }

                    if (isAddRule)
                    {
                        advancedFilteringTable.Insert(advancedFiltering);
                    } 
                    else
                    {
                        // The stored instance is deleted rather than the given object, because the
                        // stored one is the instance the repository returned.
                        advancedFilteringTable.Delete(ruleInDB);
                    }

                    // Commit is reached only through the add or delete branch above, so a no-op
                    // call writes nothing.
                    this._acfDal.Commit();
                }
            }
            catch (Exception e)
            {
                _log.Error(string.Format("Failed to update database. Error Message: {0}", e.Message));
                _log.Error("Full Details: {0}", e.ToString());
                returnValue = false;
            }
            finally
            {
                this._acfDal.Close();
            }

            _log.Info(string.Format("<< {0}({1})", methodName, returnValue));
            return returnValue;
        }

        /// <summary>
        /// Adds a new rule user in the database.
        /// </summary>
        /// <param name="ruleUser">
        /// The rule user object.
        /// </param>
        /// <returns>
        /// The result.
        /// </returns>
        public virtual bool AddRuleUser(RuleUsers ruleUser)
        {
            // Wraps the single user in a list so that both overloads share one code path and one
            // commit.
            _log.Info(">> AddRuleUser(User ID: [{0}] - Rule Name: [{1}])", ruleUser.UserID, ruleUser.RuleDisplayName);
            List<RuleUsers> newRuleUsers = new List<RuleUsers>();
            newRuleUsers.Add(ruleUser);
            return this.AddRuleUser(newRuleUsers);
        }

        /// <summary>
        /// Adds the rule users.
        /// </summary>
        /// <param name="ruleUsers">
        /// The rule users.
        /// </param>
        /// <returns>
        /// True if there were no errors, false otherwise.
        /// </returns>
        public bool AddRuleUser(List<RuleUsers> ruleUsers)
        {
            _log.Info(">> AddRuleUsers(Number of Users: [{0}])", ruleUsers.Count);

            // An empty list is treated as success without opening the database.
            if (ruleUsers.Count == 0)
            {
                _log.Warn("<< AddRuleUser(No users to add!)");
                return true;
            }

            bool returnValue = true;

            try
            {
                this._acfDal.Open();
                IRepository<AdvancedFiltering> ruleTable = this._acfDal.GetRepositoryFor<AdvancedFiltering>();
                int ruleCount = ruleTable.Count();
                // The rule is chosen from the first user's RuleDisplayName, so every user in the
                // list is attached to that rule whatever their own rule names are.
                AdvancedFiltering rule = ruleTable.FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(ruleUsers[0].RuleDisplayName.ToLowerInvariant()));

                if (rule != null)
                {
                    bool shouldUpdate = false;

                    // Conversion runs only when the first user has "@", but then each user is
                    // checked on its own, so plain IDs later in the list are left as they are.
                    if (ruleUsers[0].UserID.Contains("@"))
                    {
                        using (CSmtpUser_DBHandler smtpUserDBHandler = new CSmtpUser_DBHandler())
                        {
                            smtpUserDBHandler.Init(this._dbPath);
                            foreach (RuleUsers ruleUser in ruleUsers)
                            {
                                if (ruleUser.UserID.Contains("@"))
                                {
                                    ruleUser.UserID = smtpUserDBHandler.GetUserID(ruleUser.UserID);
                                }
                            }
                        }
                    }

                    foreach (RuleUsers ruleUser in ruleUsers)
                    {
                        // A user already attached to the rule with the same ID, ignoring case, is
                        // skipped, so repeating a call adds no duplicates. Only the UserID is
                        // compared, not the RuleType.
                        if (rule.Users.FirstOrDefault(x => x.UserID.ToLowerInvariant().Equals(ruleUser.UserID.ToLowerInvariant())) == null)
                        {
                            rule.Users.Add(ruleUser);
                            shouldUpdate = true;
                        }
                    }

                    // Nothing is written unless at least one new user was attached. The changed
                    // rule is passed to Insert, not Update, and the commit follows.
                    if (shouldUpdate)
                    {
                        ruleTable.Insert(rule);
                        this._acfDal.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("Failed to update database. Error Message: " + e.Message);
                _log.Error("Full Details: {0}", e.ToString());
                returnValue = false;
            }
            finally
            {
                this._acfDal.Close();
            }

            _log.Info("<< AddRuleUser({0})", returnValue.ToString());
            return returnValue;
        }

        /// <summary>
        /// Deletes the rule user specified.
        /// </summary>
        /// <param name="ruleUser">
        /// Rule user object to delete.
        /// </param>
        /// <returns>
        /// True if successful, false otherwise.
        /// </returns>
        public virtual bool DeleteRuleUser(RuleUsers ruleUser)
        {
            // Wraps the single user in a list so that one open, one conversion pass and one commit
            // serve both overloads.
            _log.Info(">> DeleteRuleUser(User ID: [{0}] - Rule Name: [{1}])", ruleUser.UserID, ruleUser.RuleDisplayName);
            List<RuleUsers> deleteUsers = new List<RuleUsers>();
            deleteUsers.Add(ruleUser);
            return this.DeleteRuleUser(deleteUsers);
        }

        /// <summary>
        /// Deletes the rule users specified.
        /// </summary>
        /// <param name="ruleUsers">
        /// Rule user to delete.
        /// </param>
        /// <returns>
        /// True if successful, false otherwise.
        /// </returns>
        public bool DeleteRuleUser(List<RuleUsers> ruleUsers)
        {
            _log.Info(">> DeleteRuleUser(Number of Users: [{0}])", ruleUsers.Count);

            // An empty list is treated as success without touching the database.
            if (ruleUsers.Count == 0)
            {
                _log.Warn("<< DeleteRuleUser(No users to delete!)");
                return true;
            }

            bool returnValue = true;

            try
            {
                this._acfDal.Open();
                // As in AddRuleUser, the target rule comes from the first user's RuleDisplayName,
                // and every user in the list is removed from that rule only.
                AdvancedFiltering rule =
                    this._acfDal.GetRepositoryFor<AdvancedFiltering>().FirstOrDefault(
                        x => x.DisplayName.ToLowerInvariant().Equals(ruleUsers[0].RuleDisplayName.ToLowerInvariant()));

                if (rule != null)
                {

                    // Addresses are converted to stored IDs before matching, because the rule's
                    // users hold stored IDs. Users without "@" are compared as given.
                    if (ruleUsers[0].UserID.Contains("@"))
                    {
                        using (CSmtpUser_DBHandler smtpUserDBHandler = new CSmtpUser_DBHandler())
                        {
                            smtpUserDBHandler.Init(this._dbPath);
                            foreach (RuleUsers ruleUser in ruleUsers)
                            {
                                if (ruleUser.UserID.Contains("@"))
                                {
                                    ruleUser.UserID = smtpUserDBHandler.GetUserID(ruleUser.UserID);
                                }
                            }
                        }
                    }

                    IRepository<RuleUsers> deleteUserTable = this._acfDal.GetRepositoryFor<RuleUsers>();
                    foreach (RuleUsers ruleUser in ruleUsers)
                    {
                        // A stored user must match on both RuleType and UserID, ignoring case;
                        // users with no match are skipped silently.
                        RuleUsers dbRuleUser = rule.Users.FirstOrDefault(x => x.RuleType.ToLowerInvariant().Equals(ruleUser.RuleType.ToLowerInvariant()) && x.UserID.ToLowerInvariant().Equals(ruleUser.UserID.ToLowerInvariant()));
                        if (dbRuleUser != null)
                        {
                            // The user is removed from the rule's collection and its own row is
                            // deleted, so neither the parent rule nor the user table keeps it.
                            rule.Users.Remove(dbRuleUser);
                            deleteUserTable.Delete(dbRuleUser);
                        }
                    }

                    // The rule is updated and committed even when no user matched, since nothing
                    // tracks whether a removal happened.
                    this._acfDal.GetRepositoryFor<AdvancedFiltering>().Update(rule);
                    this._acfDal.Commit();
                }
            }
            catch (Exception e)
            {
                _log.Error("Failed to update database. Error Message: " + e.Message);
                _log.Error("Full Details: {0}", e.ToString());
                returnValue = false;
            }
            finally
            {
                this._acfDal.Close();
            }

            _log.Info("<< DeleteRuleUser({0})", returnValue.ToString());
            return returnValue;
        }

        /// <summary>
        /// Adds or updates the whole rule.
        /// </summary>
        /// <param name="afRule">
        /// The af rule.
        /// </param>
        /// <returns>
        /// True if successful, false otherwise.
        /// </returns>
        public bool AddOrUpdateWholeRule(AdvancedFiltering afRule)
        {
            _log.Info(">> AddOrUpdateWholeRule(Rule Name [{0}])", afRule.DisplayName);
            bool returnValue = true;

            try
            {
                // Addresses are resolved before the rule layer is opened, using the first user to
                // decide whether to convert all of them, as in UpdateFilterTable.
                if (afRule.Users.Count > 0 && afRule.Users[0].UserID.Contains("@"))
                {
                    using (CSmtpUser_DBHandler smtpUserDBHandler = new CSmtpUser_DBHandler())
                    {
                        smtpUserDBHandler.Init(this._dbPath);
                        foreach (RuleUsers user in afRule.Users)
                        {
                            user.UserID = smtpUserDBHandler.GetUserID(user.UserID);
                        }
                    }
                }

                this._acfDal.Open();
                IRepository<AdvancedFiltering> ruleTable = this._acfDal.GetRepositoryFor<AdvancedFiltering>();
                AdvancedFiltering ruleInDB = ruleTable.FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(afRule.DisplayName.ToLowerInvariant()));
                var exchangeInfo = CHelper.GetExchangeInfo();

                // Applies the same ScanInternal rule as UpdateRule, so adding and replacing a
                // whole rule store the same value for the same server setup.
                if (exchangeInfo.ModExch == 0 || (exchangeInfo.ModExch >= 3 && !exchangeInfo.IsMailboxServer))
                {
                    afRule.ScanInternal = false;
                }

                // A rule with a new name is inserted with its users as given. Unlike AddRule, no
                // priority is assigned here, so it keeps whatever Priority the caller set.
                if (ruleInDB == null)
                {
                    afRule.LogFile = CHelper.VerifyFilePath(afRule.LogFile, "AdvancedContentFiltering");

                    afRule.MoveToFolder = CHelper.VerifyFolderPath(afRule.MoveToFolder);

                    ruleTable.Insert(afRule);
                } 
                else
                {
                    // For an existing rule the scalar fields are copied first, then the user lists
                    // are reconciled so the stored users end up equal to the incoming ones.
                    UpdateRule(afRule, ruleInDB, ruleTable);

                    IRepository<RuleUsers> ruleUserTable = this._acfDal.GetRepositoryFor<RuleUsers>();

                    IList<RuleUsers> dbUsers = ruleInDB.Users;
                    // This is the incoming list itself, so removing entries from it below also
                    // changes afRule.Users.
                    IList<RuleUsers> newUsers = afRule.Users;
                    List<RuleUsers> toRemoveList = new List<RuleUsers>();

                    // Each stored user is matched on RuleType and UserID, ignoring case. A stored
                    // user with no incoming match is marked for removal; a matched incoming user
                    // is dropped from newUsers because it is already stored. For example, stored
                    // {a, b} with incoming {b, c} removes a, keeps b and adds c.
                    foreach (RuleUsers user in dbUsers)
                    {
                        RuleUsers newUser =
                         afRule.Users.FirstOrDefault(
                             x =>
                             x.RuleType.ToLowerInvariant().Equals(user.RuleType.ToLowerInvariant())
                             && x.UserID.ToLowerInvariant().Equals(user.UserID.ToLowerInvariant()));
                        if (newUser == null)
                        {
                            // Removals are collected here and applied after this loop, because
                            // ruleInDB.Users cannot change while it is being enumerated.
                            toRemoveList.Add(user);
                        } 
                        else
                        {
                            newUsers.Remove(newUser);
                        }
                    }

                    // What is left in newUsers is only the users missing from the stored rule.
                    // Each one is appended and the rule is passed to Insert.
                    foreach (RuleUsers user in newUsers)
                    {
                        ruleInDB.Users.Add(user);
                        ruleTable.Insert(ruleInDB);
                    }

                    foreach (RuleUsers remUser in toRemoveList)
                    {
                        ruleInDB.Users.Remove(remUser);
                        // The user is dropped from the rule's collection and its row is deleted
                        // from the user table, matching how DeleteRuleUser removes users.
                        ruleUserTable.Delete(remUser);
                    }
                }

                // A single commit covers the insert or the field copy together with all user
                // additions and removals.
                this._acfDal.Commit();
            }
            catch (Exception e)
            {
                _log.Error("Error Message: {0}", e.Message);
                _log.Error("Full Details: {0}", e);
                returnValue = false;
            }
            finally
            {
                this._acfDal.Close();
            }

            _log.Info("<< AddOrUpdateWholeRule(Success [{0}])", returnValue.ToString());
            return returnValue;
        }

        /// <summary>
        /// UpdateRule record with the given object.
        /// </summary>
        /// <param name="advancedFiltering">
        /// The advanced filtering rule.
        /// </param>
        /// <param name="existingRule">
        /// The existing rule.
        /// </param>
        /// <param name="advancedFilteringTable">
        /// Advanced filtering table to do the updates on.
        /// </param>
        private static void UpdateRule(AdvancedFiltering advancedFiltering, AdvancedFiltering existingRule, IRepository<AdvancedFiltering> advancedFilteringTable)
        {
            // Every scalar setting is copied, including DisplayName, which is how a rename found
            // through OldDisplayName takes effect. The Users collection is not touched here;
            // callers handle it.
            existingRule.ActionType = advancedFiltering.ActionType;
            existingRule.AutoSanitize = advancedFiltering.AutoSanitize;
            existingRule.Block = advancedFiltering.Block;
            existingRule.CheckAttachmentContent = advancedFiltering.CheckAttachmentContent;
            existingRule.CheckAttachmentName = advancedFiltering.CheckAttachmentName;
            existingRule.CheckBody = advancedFiltering.CheckBody;
            existingRule.CheckHeaders = advancedFiltering.CheckHeaders;
            existingRule.CheckSubject = advancedFiltering.CheckSubject;
            existingRule.Contains = advancedFiltering.Contains;
            existingRule.DisplayName = advancedFiltering.DisplayName;
            existingRule.Enabled = advancedFiltering.Enabled;
            existingRule.EndsWith = advancedFiltering.EndsWith;
            existingRule.ExcludeUsers = advancedFiltering.ExcludeUsers;
            existingRule.Inbound = advancedFiltering.Inbound;
            existingRule.Log = advancedFiltering.Log;
            // The log file and move folder go through the same CHelper checks as on add, so an
            // update stores them the same way an insert would.
            existingRule.LogFile = CHelper.VerifyFilePath(advancedFiltering.LogFile, "AdvancedContentFiltering");
            existingRule.MatchesExactly = advancedFiltering.MatchesExactly;
            existingRule.MatchesRegex = advancedFiltering.MatchesRegex;
            existingRule.MoveToFolder = CHelper.VerifyFolderPath(advancedFiltering.MoveToFolder);
            existingRule.NotifyManager = advancedFiltering.NotifyManager;
            existingRule.NotifyUser = advancedFiltering.NotifyUser;
            existingRule.Outbound = advancedFiltering.Outbound;
            // Priority is taken from the caller here, unlike AddRule, which computes it from the
            // table.
            existingRule.Priority = advancedFiltering.Priority;
            existingRule.ScanInternal = advancedFiltering.ScanInternal;
            existingRule.SearchString = advancedFiltering.SearchString;
            existingRule.StartsWith = advancedFiltering.StartsWith;

            advancedFilteringTable.Update(existingRule);
        }

        /// <summary>
        /// Gets the filtering rule at the given page from DB.
        /// </summary>
        /// <param name="pageNumber">
        /// The page Number.
        /// </param>
        /// <param name="pageSize">
        /// The page Size.
        /// </param>
        /// <returns>
        /// The AdvancedFiltering.
        /// </returns>
        public AdvancedFiltering GetAdvancedFilteringRule(int pageNumber, int pageSize)
        {
            _log.Info(">> GetAdvancedFilteringRule(Page Number [{0}] Page Size [{1}] )", pageNumber, pageSize);
            AdvancedFiltering returnRule = new AdvancedFiltering();

            try
            {
                this._acfDal.Open();
                IRepository<AdvancedFiltering> ruleRepo = this._acfDal.GetRepositoryFor<AdvancedFiltering>();
                // Rules are sorted by DisplayName and one rule is taken per page position. With
                // pageNumber 3 and pageSize 10 it takes the first 30, removes the first 20, and
                // returns the 21st rule by name.
                List<AdvancedFiltering> ruleList = ruleRepo.OrderBy(x => x.DisplayName).Take(pageNumber * pageSize).ToList();
                // A pageNumber of 0 or less gives a negative count here, and a page past the end
                // leaves the list empty. Either case throws, is logged, and returns the empty rule
                // created above.
                ruleList.RemoveRange(0, (pageNumber - 1) * pageSize);
                returnRule = ruleList[0];
                int users = returnRule.Users.Count;

                // In SMTP mode the stored user IDs are turned back into email addresses before
                // returning, reversing the conversion done when users were saved. If the SMTP
                // handler fails to initialise, the IDs are returned unchanged.
                if (CHelper.IsSMTPMode() && returnRule.Users != null && returnRule.Users.Count > 0)
                {
                    using (CSmtpUser_DBHandler smtpUserDBHandler = new CSmtpUser_DBHandler())
                    {
                        if (smtpUserDBHandler.Init(this._dbPath))
                        {
                            foreach (RuleUsers user in returnRule.Users)
                            {
                                user.UserID = smtpUserDBHandler.GetUserEmail(user.UserID);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Lookup failures are logged only, and the caller receives the blank
                // AdvancedFiltering created at the start, not null.
                _log.Error("Failed to search for rules. Error Message: " + e.Message);
                _log.Error("Full Details: {0}", e);
            }
            finally
            {
                this._acfDal.Close();
            }

            _log.Info("<< GetAdvancedFilteringRule(Returning Rule [{0}])", returnRule.DisplayName);
            return returnRule;
        }

        /// <summary>
        /// Gets the number of advanced filtering rules.
        /// </summary>
        /// <returns>
        /// The number of filtering rules.
        /// </returns>
        public int GetNumberOfAdvancedFilteringRules()
        {
            _log.Info(">> GetNumberOfAttachmentFilteringRules");

            int totalRules = 0;

            try
            {
                this._acfDal.Open();
                // Counts every stored rule. This is the total that paging in
                // GetAdvancedFilteringRule works over.
                totalRules = this._acfDal.GetRepositoryFor<AdvancedFiltering>().Count();
            }
            catch (Exception e)
            {
                // A failure leaves totalRules at 0, so callers cannot tell an empty table from an
                // error.
                _log.Error("Error while retrieving keyword filtering total. Error Message: {0}", e.Message);
                _log.Error("Full Details: {0}", e.ToString());
            }
            finally
            {
                this._acfDal.Close();
            }

            _log.Info("Keyword Filtering Count [{0}]", totalRules);
            _log.Info("<< GetNumberOfAttachmentFilteringRules");
            return totalRules;
        }
    }
}
