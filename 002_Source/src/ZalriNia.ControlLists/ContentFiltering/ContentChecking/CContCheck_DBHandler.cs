/*
 * Stores and edits keyword-filtering (content-checking) rules through a data-access layer. It
 * creates, updates, deletes and fully replaces whole rules, adds and removes a rule's users,
 * attachment extensions, subject words and body words, and pages through and counts the stored
 * rules. Each data operation follows the same pattern: open the layer, find the stored rule by
 * DisplayName ignoring case, change it, commit, and close the layer in a finally block. Any
 * exception is logged and turned into false, or into a default value for the reads. Init must run
 * first, because it creates the layer and records the database path used by the nested SMTP-user
 * handler whenever user IDs containing "@" are rewritten. The single-item overloads wrap their
 * argument in a list and delegate to the list overloads, which take the target rule from the
 * list's first element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using System.Diagnostics;
using System.Reflection;

using NHibernate;
using NHibernate.Cfg;
using NHibernate.Linq;
using MEC.Configuration.Base;
using MEC.Configuration.Base.ContentFilteringRules;

namespace ZalriNia.ControlLists.ContentFiltering.ContentChecking
{
    using ContentChecking = MEC.Configuration.Base.ContentFilteringRules.ContentChecking;

    /// <summary>
    /// Holds one data-access layer for its whole lifetime and opens and closes it around every
    /// call, so no session stays open between calls. Disposing the handler, or finalizing it,
    /// disposes that layer.
    /// </summary>
    public class CContCheck_DBHandler : IDisposable
    {
        // Global
        private static Logger.ILoggerEx _log = Logger.LogManager.GetLogger("ZalriNia.ControlLists.ContentChecking");
        /// <summary>
        /// Assigned only by Init and null until then. Every data method uses it directly, so none
        /// of them can be called before Init.
        /// </summary>
        private ICntFltrDataAccessLayer _ccDal;
        /// <summary>
        /// Kept from Init so that the SMTP-user handlers, which are created fresh inside individual
        /// calls, open the same database as this handler.
        /// </summary>
        private string _dbPath;

        public CContCheck_DBHandler()
        {
            // Opening banner for this handler's log section; the finalizer writes the matching
            // closing line.
            _log.Info("=================== Content Checking ===================");
            // Both the product version and the file version are read from the file of the
            // executing assembly.
            _log.Info("Product Version: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion + "File Vesion: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
        }

        /// <summary>
        /// Runs only when the instance is collected by the garbage collector. It disposes the data
        /// layer the same way Dispose does, then writes the closing log banner.
        /// </summary>
        ~CContCheck_DBHandler()
        {
            // The null check covers an instance that was never given a data layer because Init was
            // not called.
            if (_ccDal != null) { _ccDal.Dispose(); }
            _log.Info("===============================================================");
        }

        /// <summary>
        /// Dispose this instance
        /// </summary>
        public void Dispose()
        {
            // Releases only the data layer; _dbPath is left as it is. The null check lets this run
            // safely on an instance that was never initialised.
            if (_ccDal != null) { _ccDal.Dispose(); }
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        /// <param name="dbPath">The database path.</param>
        /// <returns>true if successful, false otherwise</returns>
        public bool Init(string dbPath)
        {
            // The path is stored before the data layer is built, so later user-ID rewrites use it
            // even if the layer's own Init returns false.
            _dbPath = dbPath;
            _ccDal = new CCntFltrDataAccessLayer();
            // The result passed back is exactly the data layer's own Init result; this handler
            // opens no session here, because each operation opens its own.
            return _ccDal.Init(dbPath);
        }

        /// <summary>
        /// Adds the rule.
        /// </summary>
        /// <param name="contCheck">The cont check.</param>
        /// <returns>true if successful, false otherwise</returns>
        public virtual bool AddRule(ContentChecking contCheck)
        {
            // Inserts contCheck only when no stored rule has the same DisplayName ignoring case. A
            // name that already exists leaves the database unchanged, and the method still returns
            // true.
            _log.Info(">> AddRule(Rule Name: [{0}])", contCheck.DisplayName);
            bool bOut = true;

            try
            {
                _ccDal.Open();
                IRepository<ContentChecking> ccRepos = _ccDal.GetRepositoryFor<ContentChecking>();
                // Both sides are lowered with ToLowerInvariant, so 'Spam' and 'SPAM' are treated
                // as the same rule name.
                ContentChecking exists = ccRepos.FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(contCheck.DisplayName.ToLowerInvariant()));
                if (exists == null)
                {
                    // The log file and the move-to folder both go through CHelper checks before
                    // the rule is saved, and the checked values replace the caller's values on
                    // contCheck itself.
                    contCheck.LogFile = CHelper.VerifyFilePath(contCheck.LogFile, "KeywordFiltering");
                    contCheck.MoveToFolder = CHelper.VerifyFolderPath(contCheck.MoveToFolder);
                    // Puts the new rule after all the others. Max over the nullable priority gives
                    // null on an empty table, so the first rule gets 1. With stored priorities 1,
                    // 2 and 5, the new rule gets 6.
                    contCheck.Priority = (ccRepos.Max(x => (int?)x.Priority) ?? 0) + 1;

                    // Child IDs are reset to 0, and subject and body ParentIDs are emptied, so no
                    // key that came with the incoming objects is carried into the insert.
                    // Attachments and users have only their ID reset.
                    foreach (CCSubject sub in contCheck.SubjectList)
                    {
                        sub.ID = 0;
                        sub.ParentID = string.Empty;
                    }
                    foreach (CCBody bod in contCheck.BodyList)
                    {
                        bod.ID = 0;
                        bod.ParentID = string.Empty;
                    }
                    foreach (CCAttachment att in contCheck.AttachmentList)
                    {
                        att.ID = 0;
                    }
                    foreach (RuleUsers users in contCheck.Users)
                    {
                        users.ID = 0;
                    }
                    // Only the first user is tested. If its UserID contains '@', every user's ID
                    // is replaced by what GetUserID returns for it. If the first user has no '@',
                    // no IDs are rewritten, even when later users have one.
                    if (contCheck.Users.Count > 0 && contCheck.Users[0].UserID.Contains("@"))
                    {
                        // A separate SMTP-user handler is opened on the same database path and
                        // disposed as soon as the IDs have been rewritten.
                        using (SmtpUser.CSmtpUser_DBHandler smtpUsers = new SmtpUser.CSmtpUser_DBHandler())
                        {
                            smtpUsers.Init(_dbPath);
                            foreach (RuleUsers users in contCheck.Users)
                            {
                                users.UserID = smtpUsers.GetUserID(users.UserID);
                            }
                        }
                    }

                    // Insert and Commit run back to back. If either throws, the catch logs the
                    // error and returns false, and the finally still closes the layer.
                    ccRepos.Insert(contCheck);
                    _ccDal.Commit();
                }
            }
            catch (Exception ex)
            {
                // Both the short message and the full exception text, including the stack trace,
                // are logged. The exception is not rethrown, so callers see only the false result.
                _log.Error("Failed to update database. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
                bOut = false;
            }
            finally
            {
                // Close runs on every path, including the duplicate-name path where nothing was
                // written.
                _ccDal.Close();
            }
            _log.Info("<< AddRule({0})", bOut.ToString());
            return bOut;
        }

        /// <summary>
        /// Updates the rule.
        /// </summary>
        /// <param name="contCheck">The cont check.</param>
        /// <returns>true if successful, false otherwise</returns>
        public virtual bool UpdateRule(ContentChecking contCheck)
        {
            // Overwrites the scalar settings of an existing rule. Its subject, body, attachment
            // and user lists are left exactly as stored.
            _log.Info(">> UpdateRule(Rule Name: [{0}])", contCheck.DisplayName);
            bool bOut = true;
            try
            {
                _ccDal.Open();
                IRepository<ContentChecking> ccRepos = _ccDal.GetRepositoryFor<ContentChecking>();

                string ruleName = contCheck.DisplayName;
                // A non-blank OldDisplayName means the rule is being renamed: the lookup uses the
                // old name, and DisplayName is then set to the new one. For example,
                // OldDisplayName 'Old' and DisplayName 'New' finds the stored 'old' and saves it
                // as 'New'.
                if (!string.IsNullOrEmpty(contCheck.OldDisplayName) && !string.IsNullOrWhiteSpace(contCheck.OldDisplayName))
                {
                    ruleName = contCheck.OldDisplayName;
                }
                ContentChecking update = ccRepos.FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(ruleName.ToLowerInvariant()));

                // ScanInternal is forced off on the caller's object when ModExch is 0, or when it
                // is 3 or more on a host that is not a mailbox server. The forced value is the one
                // copied into the stored rule below.
                ExchangeInfoObj exchInfo = CHelper.GetExchangeInfo();
                if (exchInfo.ModExch == 0 || (exchInfo.ModExch >= 3 && !exchInfo.IsMailboxServer))
                {
                    contCheck.ScanInternal = false;
                }

                // If no stored rule matches, nothing is written and the method still returns true.
                if (update != null)
                {
                    update.ActionType = contCheck.ActionType;
                    update.AttachmentCheckingMode = contCheck.AttachmentCheckingMode;
                    update.AutoSanitize = contCheck.AutoSanitize;
                    update.Block = contCheck.Block;
                    update.CheckBody = contCheck.CheckBody;
                    update.CheckDisplayName = contCheck.CheckDisplayName;
                    update.CheckPGP = contCheck.CheckPGP;
                    update.CheckSubject = contCheck.CheckSubject;
                    update.DisplayName = contCheck.DisplayName;
                    update.Enabled = contCheck.Enabled;
                    update.ExcludeUsers = contCheck.ExcludeUsers;
                    update.Inbound = contCheck.Inbound;
                    update.Log = contCheck.Log;
                    // The path fields are checked again through CHelper rather than copied as
                    // given.
                    update.LogFile = CHelper.VerifyFilePath(contCheck.LogFile, "KeywordFiltering");
                    update.MoveToFolder = CHelper.VerifyFolderPath(contCheck.MoveToFolder);
                    update.NotifyManager = contCheck.NotifyManager;
                    update.NotifyUser = contCheck.NotifyUser;
                    update.Outbound = contCheck.Outbound;
                    // Priority is copied from the caller, so this method can reorder rules,
                    // whereas AddRule computes the priority itself.
                    update.Priority = contCheck.Priority;
                    update.ScanFtpHttp = contCheck.ScanFtpHttp;
                    update.ScanInternal = contCheck.ScanInternal;
                    update.WholeWord = contCheck.WholeWord;
                    update.WholeWordSubject = contCheck.WholeWordSubject;
                    // Update on the instance loaded in this session, followed by Commit, saves the
                    // copied fields.
                    ccRepos.Update(update);
                    _ccDal.Commit();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to update database. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
                bOut = false;
            }
            finally
            {
                _ccDal.Close();
            }
            _log.Info("<< UpdateRule({0})", bOut.ToString());
            return bOut;
        }

        /// <summary>
        /// Deletes the rule.
        /// </summary>
        /// <param name="contCheck">The cont check.</param>
        /// <returns>true if successful, false otherwise</returns>
        public virtual bool DeleteRule(ContentChecking contCheck)
        {
            // Removes the stored rule whose DisplayName matches ignoring case. An unknown name
            // changes nothing and returns true.
            _log.Info(">> DeleteRule(Rule Name: [{0}])", contCheck.DisplayName);
            bool bOut = true;
            try
            {
                _ccDal.Open();
                IRepository<ContentChecking> ccRepos = _ccDal.GetRepositoryFor<ContentChecking>();
                ContentChecking delete = ccRepos.FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(contCheck.DisplayName.ToLowerInvariant()));
                if (delete != null)
                {
                    // The caller's user IDs are rewritten in place by the same first-user test
                    // used in AddRule.
                    if (contCheck.Users.Count > 0 && contCheck.Users[0].UserID.Contains("@"))
                    {
                        using (SmtpUser.CSmtpUser_DBHandler smtpUsers = new SmtpUser.CSmtpUser_DBHandler())
                        {
                            smtpUsers.Init(_dbPath);
                            foreach (RuleUsers users in contCheck.Users)
                            {
                                users.UserID = smtpUsers.GetUserID(users.UserID);
                            }
                        }
                    }
                    // The instance loaded in this session is passed to Delete, not the caller's
                    // object.
                    ccRepos.Delete(delete);
                    _ccDal.Commit();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to update database. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
                bOut = false;
            }
            finally
            {
                _ccDal.Close();
            }
            _log.Info("<< DeleteRule({0})", bOut.ToString());
            return bOut;
        }

        /// <summary>
        /// Adds the rule user.
        /// </summary>
        /// <param name="ruleUser">The rule user.</param>
        public virtual bool AddRuleUser(RuleUsers ruleUser)
        {
            // Wraps the one user in a list and delegates, so the single and list forms follow one
            // transaction path.
            _log.Info(">> AddRuleUser(User ID: [{0}] - Rule Name: [{1}])", ruleUser.UserID, ruleUser.RuleDisplayName);
            List<RuleUsers> users = new List<RuleUsers>();
            users.Add(ruleUser);
            return AddRuleUser(users);
        }

        /// <summary>
        /// Adds the rule user.
        /// </summary>
        /// <param name="ruleUsers">The rule users.</param>
        public bool AddRuleUser(List<RuleUsers> ruleUsers)
        {
            // The target rule is named by the first entry's RuleDisplayName; the names on later
            // entries are not read. An empty list makes ruleUsers[0] throw inside the try, so the
            // result is false.
            _log.Info(">> AddRuleUsers(Number of Users: [{0}])", ruleUsers.Count);
            bool bOut = true;
            try
            {
                _ccDal.Open();
                IRepository<ContentChecking> ccRepos = _ccDal.GetRepositoryFor<ContentChecking>();

                ContentChecking update = ccRepos.FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(ruleUsers[0].RuleDisplayName.ToLowerInvariant()));
                if (update != null)
                {
                    bool bUpdated = false;
                    // Rewriting is triggered by the first user, but each user is then checked on
                    // its own, so in a mix of addresses and plain IDs only the addresses are
                    // rewritten.
                    if (ruleUsers[0].UserID.Contains("@"))
                    {
                        using (SmtpUser.CSmtpUser_DBHandler smtpUsers = new SmtpUser.CSmtpUser_DBHandler())
                        {
                            smtpUsers.Init(_dbPath);
                            foreach (RuleUsers users in ruleUsers)
                            {
                                if (users.UserID.Contains("@"))
                                {
                                    users.UserID = smtpUsers.GetUserID(users.UserID);
                                }
                            }
                        }
                    }
                    foreach (RuleUsers ruleUser in ruleUsers)
                    {
                        // A user is skipped when the rule already holds the same UserID ignoring
                        // case, whatever its RuleType. Each added user joins Users before the next
                        // one is checked, so duplicates inside the incoming list are also added
                        // only once.
                        if (update.Users.FirstOrDefault(x => x.UserID.ToLowerInvariant().Equals(ruleUser.UserID.ToLowerInvariant())) == null)
                        {
                            update.Users.Add(ruleUser);
                            bUpdated = true;
                        }
                    }
                    // Commit runs only when at least one user was added, so a list made up only of
                    // existing users writes nothing and returns true.
                    if (bUpdated)
                    {
                        // The loaded rule, with its enlarged Users collection, is handed to the
                        // repository through Insert before the commit.
                        ccRepos.Insert(update);
                        _ccDal.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to update database. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
                bOut = false;
            }
            finally
            {
                _ccDal.Close();
            }
            _log.Info("<< AddRuleUser({0})", bOut.ToString());
            return bOut;
        }

        /// <summary>
        /// Deletes the rule user.
        /// </summary>
        /// <param name="ruleUser">The rule user.</param>
        public virtual bool DeleteRuleUser(RuleUsers ruleUser)
        {
            // Wraps the one user in a list and delegates to the list overload.
            _log.Info(">> DeleteRuleUser(User ID: [{0}] - Rule Name: [{1}])", ruleUser.UserID, ruleUser.RuleDisplayName);
            List<RuleUsers> users = new List<RuleUsers>();
            users.Add(ruleUser);
            return DeleteRuleUser(users);
        }

        /// <summary>
        /// Deletes the rule user.
        /// </summary>
        /// <param name="ruleUsers">The rule users.</param>
        public bool DeleteRuleUser(List<RuleUsers> ruleUsers)
        {
            // As in adding, the rule comes from the first entry, and an empty list ends in false.
            _log.Info(">> DeleteRuleUser(Number of Users: [{0}])", ruleUsers.Count);
            bool bOut = true;
            try
            {
                _ccDal.Open();

                ContentChecking update = _ccDal.GetRepositoryFor<ContentChecking>().FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(ruleUsers[0].RuleDisplayName.ToLowerInvariant()));
                if (update != null)
                {
                    // This uses the same rewriting rule as AddRuleUser: it is triggered by the
                    // first user, and then only entries containing '@' are rewritten.
                    if (ruleUsers[0].UserID.Contains("@"))
                    {
                        using (SmtpUser.CSmtpUser_DBHandler smtpUsers = new SmtpUser.CSmtpUser_DBHandler())
                        {
                            smtpUsers.Init(_dbPath);
                            foreach (RuleUsers users in ruleUsers)
                            {
                                if (users.UserID.Contains("@"))
                                {
                                    users.UserID = smtpUsers.GetUserID(users.UserID);
                                }
                            }
                        }
                    }

                    // Each matching user is taken out of the rule's Users collection and also
                    // deleted through its own repository, so the collection and the stored rows
                    // stay in agreement.
                    IRepository<RuleUsers> usersRepos = _ccDal.GetRepositoryFor<RuleUsers>();
                    foreach (RuleUsers ruleUser in ruleUsers)
                    {
                        // A stored user matches only when both RuleType and UserID agree ignoring
                        // case. A user with the same ID under a different RuleType stays; the add
                        // path, by contrast, ignores RuleType.
                        RuleUsers delete = update.Users.FirstOrDefault(x => x.RuleType.ToLowerInvariant().Equals(ruleUser.RuleType.ToLowerInvariant()) && x.UserID.ToLowerInvariant().Equals(ruleUser.UserID.ToLowerInvariant()));
                        if (delete != null)
                        {
                            update.Users.Remove(delete);
                            usersRepos.Delete(delete);
                        }
                    }
                    // The rule is updated and committed even when no user matched, unlike the add
                    // path, which skips the write.
                    _ccDal.GetRepositoryFor<ContentChecking>().Update(update);
                    _ccDal.Commit();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to update database. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
                bOut = false;
            }
            finally
            {
                _ccDal.Close();
            }
            _log.Info("<< DeleteRuleUser({0})", bOut.ToString());
            return bOut;
        }

        /// <summary>
        /// Adds the attachment.
        /// </summary>
        /// <param name="attachment">The attachment.</param>
        /// <returns>true if successful, false otherwise</returns>
        public virtual bool AddAttachment(CCAttachment attachment)
        {
            // Wraps the one attachment in a list and delegates to the list overload.
            _log.Info(">> AddAttachment(Extension: [{0}] - Rule Name: [{1}])", attachment.Extension, attachment.RuleDisplayName);
            List<CCAttachment> attachments = new List<CCAttachment>();
            attachments.Add(attachment);
            return AddAttachment(attachments);
        }

        /// <summary>
        /// Adds the attachment.
        /// </summary>
        /// <param name="attachments">The attachments.</param>
        /// <returns>true if successful, false otherwise</returns>
        public bool AddAttachment(List<CCAttachment> attachments)
        {
            // All attachments go to the rule named by the first entry, and an empty list ends in
            // false.
            _log.Info(">> AddAttachment(Number of attachments: [{0}])", attachments.Count);
            bool bOut = true;
            try
            {
                _ccDal.Open();
                IRepository<ContentChecking> ccRepos = _ccDal.GetRepositoryFor<ContentChecking>();

                ContentChecking update = ccRepos.FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(attachments[0].RuleDisplayName.ToLowerInvariant()));
                if (update != null)
                {
                    bool bUpdated = false;
                    foreach (CCAttachment attachment in attachments)
                    {
                        // Extensions are compared ignoring case, so 'PDF' is not added when 'pdf'
                        // is stored. Each added item joins AttachmentList before the next is
                        // checked, so repeats within the list are added once.
                        if (update.AttachmentList.FirstOrDefault(x => x.Extension.ToLowerInvariant().Equals(attachment.Extension.ToLowerInvariant())) == null)
                        {
                            update.AttachmentList.Add(attachment);
                            bUpdated = true;
                        }
                    }
                    // Only a change triggers Insert and Commit; a list of existing extensions
                    // returns true without writing.
                    if (bUpdated)
                    {
                        ccRepos.Insert(update);
                        _ccDal.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to update database. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
                bOut = false;
            }
            finally
            {
                _ccDal.Close();
            }
            _log.Info("<< AddAttachment({0})", bOut.ToString());
            return bOut;
        }

        /// <summary>
        /// Deletes the attachment.
        /// </summary>
        /// <param name="attachment">The attachment.</param>
        /// <returns>true if successful, false otherwise</returns>
        public virtual bool DeleteAttachment(CCAttachment attachment)
        {
            // Wraps the one attachment in a list and delegates to the list overload.
            _log.Info(">> DeleteAttachment(Extension: [{0}] - Rule Name: [{1}])", attachment.Extension, attachment.RuleDisplayName);
            List<CCAttachment> attachments = new List<CCAttachment>();
            attachments.Add(attachment);
            return DeleteAttachment(attachments);
        }

        /// <summary>
        /// Deletes the attachment.
        /// </summary>
        /// <param name="attachments">The attachments.</param>
        /// <returns>true if successful, false otherwise</returns>
        public bool DeleteAttachment(List<CCAttachment> attachments)
        {
            // The rule is named by the first entry, and an empty list ends in false.
            _log.Info(">> DeleteAttachment(Number of Attachments: [{0}])", attachments.Count);
            bool bOut = true;
            try
            {
                _ccDal.Open();

                ContentChecking update = _ccDal.GetRepositoryFor<ContentChecking>().FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(attachments[0].RuleDisplayName.ToLowerInvariant()));
                if (update != null)
                {
                    IRepository<CCAttachment> attsRepos = _ccDal.GetRepositoryFor<CCAttachment>();
                    foreach (CCAttachment attachment in attachments)
                    {
                        // Extensions match ignoring case, and only the first stored match is
                        // removed for each incoming item.
                        CCAttachment delete = update.AttachmentList.FirstOrDefault(x => x.Extension.ToLowerInvariant().Equals(attachment.Extension.ToLowerInvariant()));
                        if (delete != null)
                        {
                            update.AttachmentList.Remove(delete);
                            attsRepos.Delete(delete);
                        }
                    }
                    // Update and Commit run even when nothing was removed.
                    _ccDal.GetRepositoryFor<ContentChecking>().Update(update);
                    _ccDal.Commit();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to update database. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
                bOut = false;
            }
            finally
            {
                _ccDal.Close();
            }
            _log.Info("<< DeleteAttachment({0})", bOut.ToString());
            return bOut;
        }

        /// <summary>
        /// Adds the subject.
        /// </summary>
        /// <param name="subject">The subject.</param>
        /// <returns>true if successful, false otherwise</returns>
        public virtual bool AddSubject(CCSubject subject)
        {
            // Wraps the one subject in a list and delegates to the list overload.
            _log.Info(">> AddSubject(Words: [{0}] - Rule Name: [{1}])", subject.Words, subject.RuleDisplayName);
            List<CCSubject> subjects = new List<CCSubject>();
            subjects.Add(subject);
            return AddSubject(subjects);
        }

        /// <summary>
        /// Adds the subject.
        /// </summary>
        /// <param name="subjects">The subjects.</param>
        /// <returns>true if successful, false otherwise</returns>
        public bool AddSubject(List<CCSubject> subjects)
        {
            // The rule is named by the first entry, and an empty list ends in false.
            _log.Info(">> AddSubject(Number of subject: [{0}])", subjects.Count);
            bool bOut = true;
            try
            {
                _ccDal.Open();
                IRepository<ContentChecking> ccRepos = _ccDal.GetRepositoryFor<ContentChecking>();

                ContentChecking update = ccRepos.FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(subjects[0].RuleDisplayName.ToLowerInvariant()));
                if (update != null)
                {
                    bool bUpdated = false;
                    foreach (CCSubject subject in subjects)
                    {
                        // A subject is a duplicate only when its Words match ignoring case and its
                        // Operand is equal. The same words with a different Operand are added as a
                        // separate entry. Index is not compared here, although
                        // AddOrUpdateWholeRule does compare it.
                        if (update.SubjectList.FirstOrDefault(x => x.Words.ToLowerInvariant().Equals(subject.Words.ToLowerInvariant()) && x.Operand == subject.Operand) == null)
                        {
                            update.SubjectList.Add(subject);
                            bUpdated = true;
                        }
                    }
                    // Commit runs only when at least one subject was added.
                    if (bUpdated)
                    {
                        ccRepos.Insert(update);
                        _ccDal.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to update database. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
                bOut = false;
            }
            finally
            {
                _ccDal.Close();
            }
            _log.Info("<< AddSubject({0})", bOut.ToString());
            return bOut;
        }

        /// <summary>
        /// Deletes the subject.
        /// </summary>
        /// <param name="subject">The subject.</param>
        /// <returns>true if successful, false otherwise</returns>
        public virtual bool DeleteSubject(CCSubject subject)
        {
            // Wraps the one subject in a list and delegates to the list overload.
            _log.Info(">> DeleteSubject(Words: [{0}] - Rule Name: [{1}])", subject.Words, subject.RuleDisplayName);
            List<CCSubject> subjects = new List<CCSubject>();
            subjects.Add(subject);
            return DeleteSubject(subjects);
        }

        /// <summary>
        /// Deletes the subject.
        /// </summary>
        /// <param name="subjects">The subjects.</param>
        /// <returns>true if successful, false otherwise</returns>
        public bool DeleteSubject(List<CCSubject> subjects)
        {
            // The rule is named by the first entry, and an empty list ends in false.
            _log.Info(">> DeleteSubject(Number of Subject: [{0}])", subjects.Count);
            bool bOut = true;
            try
            {
                _ccDal.Open();
                ContentChecking update = _ccDal.GetRepositoryFor<ContentChecking>().FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(subjects[0].RuleDisplayName.ToLowerInvariant()));
                if (update != null)
                {
                    IRepository<CCSubject> subRepos = _ccDal.GetRepositoryFor<CCSubject>();
                    foreach (CCSubject subject in subjects)
                    {
                        // Uses the same key as AddSubject, Words ignoring case plus Operand, and
                        // removes only the first stored match for each incoming item.
                        CCSubject delete = update.SubjectList.FirstOrDefault(x => x.Words.ToLowerInvariant().Equals(subject.Words.ToLowerInvariant()) && x.Operand == subject.Operand);
                        if (delete != null)
                        {
                            update.SubjectList.Remove(delete);
                            subRepos.Delete(delete);
                        }
                    }
                    // Update and Commit run even when nothing was removed.
                    _ccDal.GetRepositoryFor<ContentChecking>().Update(update);
                    _ccDal.Commit();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to update database. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
                bOut = false;
            }
            finally
            {
                _ccDal.Close();
            }
            _log.Info("<< DeleteSubject({0})", bOut.ToString());
            return bOut;
        }

        /// <summary>
        /// Adds the body.
        /// </summary>
        /// <param name="body">The body.</param>
        /// <returns>true if successful, false otherwise</returns>
        public virtual bool AddBody(CCBody body)
        {
            // Wraps the one body entry in a list and delegates to the list overload.
            _log.Info(">> AddBody(Words: [{0}] - Rule Name: [{1}])", body.Words, body.RuleDisplayName);
            List<CCBody> bodies = new List<CCBody>();
            bodies.Add(body);
            return AddBody(bodies);
        }

        /// <summary>
        /// Adds the body.
        /// </summary>
        /// <param name="bodies">The bodies.</param>
        /// <returns>true if successful, false otherwise</returns>
        public bool AddBody(List<CCBody> bodies)
        {
            // The rule is named by the first entry, and an empty list ends in false.
            _log.Info(">> AddBody(Number of body: [{0}])", bodies.Count);
            bool bOut = true;
            try
            {
                _ccDal.Open();
                IRepository<ContentChecking> ccRepos = _ccDal.GetRepositoryFor<ContentChecking>();

                ContentChecking update = ccRepos.FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(bodies[0].RuleDisplayName.ToLowerInvariant()));
                if (update != null)
                {
                    bool bUpdated = false;
                    foreach (CCBody body in bodies)
                    {
                        // Uses the same duplicate key as subjects, Words ignoring case plus
                        // Operand. Index is not compared.
                        if (update.BodyList.FirstOrDefault(x => x.Words.ToLowerInvariant().Equals(body.Words.ToLowerInvariant()) && x.Operand == body.Operand) == null)
                        {
                            update.BodyList.Add(body);
                            bUpdated = true;
                        }
                    }
                    // Commit runs only when at least one body entry was added.
                    if (bUpdated)
                    {
                        ccRepos.Insert(update);
                        _ccDal.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to update database. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
                bOut = false;
            }
            finally
            {
                _ccDal.Close();
            }
            _log.Info("<< AddBody({0})", bOut.ToString());
            return bOut;
        }

        /// <summary>
        /// Deletes the body.
        /// </summary>
        /// <param name="body">The body.</param>
        /// <returns>true if successful, false otherwise</returns>
        public virtual bool DeleteBody(CCBody body)
        {
            // Wraps the one body entry in a list and delegates to the list overload.
            _log.Info(">> DeleteBody(Words: [{0}] - Rule Name: [{1}])", body.Words, body.RuleDisplayName);
            List<CCBody> bodies = new List<CCBody>();
            bodies.Add(body);
            return DeleteBody(bodies);
        }

        /// <summary>
        /// Deletes the body.
        /// </summary>
        /// <param name="bodies">The bodies.</param>
        /// <returns>true if successful, false otherwise</returns>
        public bool DeleteBody(List<CCBody> bodies)
        {
            // The rule is named by the first entry, and an empty list ends in false.
            _log.Info(">> DeleteBody(Number of Body: [{0}])", bodies.Count);
            bool bOut = true;
            try
            {
                _ccDal.Open();

                ContentChecking update = _ccDal.GetRepositoryFor<ContentChecking>().FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(bodies[0].RuleDisplayName.ToLowerInvariant()));
                if (update != null)
                {
                    IRepository<CCBody> bodyRepos = _ccDal.GetRepositoryFor<CCBody>();
                    foreach (CCBody body in bodies)
                    {
                        // Only the first stored entry with matching Words and Operand is removed
                        // for each incoming item.
                        CCBody delete = update.BodyList.FirstOrDefault(x => x.Words.ToLowerInvariant().Equals(body.Words.ToLowerInvariant()) && x.Operand == body.Operand);
                        if (delete != null)
                        {
                            update.BodyList.Remove(delete);
                            bodyRepos.Delete(delete);
                        }
                    }
                    // Update and Commit run even when nothing was removed.
                    _ccDal.GetRepositoryFor<ContentChecking>().Update(update);
                    _ccDal.Commit();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to update database. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
                bOut = false;
            }
            finally
            {
                _ccDal.Close();
            }
            _log.Info("<< DeleteBody({0})", bOut.ToString());
            return bOut;
        }

        /// <summary>
        /// Adds or updates whole rule.
        /// </summary>
        /// <param name="contCheck">The cont check.</param>
        /// <returns>true if successful, false otherwise</returns>
        public bool AddOrUpdateWholeRule(ContentChecking contCheck)
        {
            // Saves contCheck as the complete state of a rule. A new name creates a copy of it; an
            // existing name has its settings overwritten and each child list made equal to the
            // incoming one.
            _log.Info(">> AddOrUpdateWholeRule(Rule Name [{0}])", contCheck.DisplayName);
            bool bOut = true;
            try
            {
                // User IDs are rewritten before the data layer is opened, using the same
                // first-user test as AddRule. If the SMTP-user handler throws, the catch runs
                // before Open was reached, and the finally still calls Close.
                if (contCheck.Users.Count > 0 && contCheck.Users[0].UserID.Contains("@"))
                {
                    using (SmtpUser.CSmtpUser_DBHandler smtpUsers = new SmtpUser.CSmtpUser_DBHandler())
                    {
                        smtpUsers.Init(_dbPath);
                        foreach (RuleUsers users in contCheck.Users)
                        {
                            users.UserID = smtpUsers.GetUserID(users.UserID);
                        }
                    }
                }

                _ccDal.Open();
                IRepository<ContentChecking> ccRepos = _ccDal.GetRepositoryFor<ContentChecking>();
                ContentChecking exists = ccRepos.FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(contCheck.DisplayName.ToLowerInvariant()));

                // The ScanInternal rule is applied before the branch, so it affects both the new
                // rule and the existing one.
                ExchangeInfoObj exchInfo = CHelper.GetExchangeInfo();
                if (exchInfo.ModExch == 0 || (exchInfo.ModExch >= 3 && !exchInfo.IsMailboxServer))
                {
                    contCheck.ScanInternal = false;
                }

                // For a new rule, a fresh ContentChecking is built instead of inserting contCheck
                // itself. Each child is recreated with only its data fields, so no ID or ParentID
                // from the incoming objects is kept.
                if (exists == null)
                {
                    contCheck.LogFile = CHelper.VerifyFilePath(contCheck.LogFile, "KeywordFiltering");
                    contCheck.MoveToFolder = CHelper.VerifyFolderPath(contCheck.MoveToFolder);

                    // Priority is taken from contCheck as given; it is not computed from the
                    // stored maximum as it is in AddRule.
                    ContentChecking cc = new ContentChecking
                    {
                        ActionType = contCheck.ActionType,
                        AttachmentCheckingMode = contCheck.AttachmentCheckingMode,
                        AutoSanitize = contCheck.AutoSanitize,
                        Block = contCheck.Block,
                        CheckBody = contCheck.CheckBody,
                        CheckDisplayName = contCheck.CheckDisplayName,
                        CheckPGP = contCheck.CheckPGP,
                        CheckSubject = contCheck.CheckSubject,
                        DisplayName = contCheck.DisplayName,
                        Enabled = contCheck.Enabled,
                        ExcludeUsers = contCheck.ExcludeUsers,
                        Inbound = contCheck.Inbound,
                        Log = contCheck.Log,
                        LogFile = CHelper.VerifyFilePath(contCheck.LogFile, "KeywordFiltering"),
                        MoveToFolder = CHelper.VerifyFolderPath(contCheck.MoveToFolder),
                        NotifyManager = contCheck.NotifyManager,
                        NotifyUser = contCheck.NotifyUser,
                        Outbound = contCheck.Outbound,
                        Priority = contCheck.Priority,
                        ScanFtpHttp = contCheck.ScanFtpHttp,
                        ScanInternal = contCheck.ScanInternal,
                        WholeWord = contCheck.WholeWord,
                        WholeWordSubject = contCheck.WholeWordSubject,
                    };
                    foreach (CCAttachment att in contCheck.AttachmentList)
                    {
                        cc.AttachmentList.Add(new CCAttachment
                        {
                            Extension = att.Extension,
                        });
                    }
                    foreach (CCBody body in contCheck.BodyList)
                    {
                        cc.BodyList.Add(new CCBody
                        {
                            Index = body.Index,
                            Operand = body.Operand,
                            Words = body.Words,
                        });
                    }
                    foreach (CCSubject subject in contCheck.SubjectList)
                    {
                        cc.SubjectList.Add(new CCSubject
                        {
                            Index = subject.Index,
                            Operand = subject.Operand,
                            Words = subject.Words,
                        });
                    }
                    // Users are copied with the UserID that was already rewritten at the start,
                    // along with their RuleType.
                    foreach (RuleUsers users in contCheck.Users)
                    {
                        cc.Users.Add(new RuleUsers
                        {
                            UserID = users.UserID,
                            RuleType = users.RuleType,
                        });
                    }
                    // Only Insert happens here; the shared Commit after the if-else saves either
                    // branch.
                    ccRepos.Insert(cc);
                }
                else
                {
                    // For an existing rule, the scalar fields are overwritten as in UpdateRule.
                    // The rule was found by the current DisplayName only, because OldDisplayName
                    // is not read in this method.
                    exists.ActionType = contCheck.ActionType;
                    exists.AttachmentCheckingMode = contCheck.AttachmentCheckingMode;
                    exists.AutoSanitize = contCheck.AutoSanitize;
                    exists.Block = contCheck.Block;
                    exists.CheckBody = contCheck.CheckBody;
                    exists.CheckDisplayName = contCheck.CheckDisplayName;
                    exists.CheckPGP = contCheck.CheckPGP;
                    exists.CheckSubject = contCheck.CheckSubject;
                    exists.DisplayName = contCheck.DisplayName;
                    exists.Enabled = contCheck.Enabled;
                    exists.ExcludeUsers = contCheck.ExcludeUsers;
                    exists.Inbound = contCheck.Inbound;
                    exists.Log = contCheck.Log;
                    exists.LogFile = CHelper.VerifyFilePath(contCheck.LogFile, "KeywordFiltering");
                    exists.MoveToFolder = CHelper.VerifyFolderPath(contCheck.MoveToFolder);
                    exists.NotifyManager = contCheck.NotifyManager;
                    exists.NotifyUser = contCheck.NotifyUser;
                    exists.Outbound = contCheck.Outbound;
                    exists.Priority = contCheck.Priority;
                    exists.ScanFtpHttp = contCheck.ScanFtpHttp;
                    exists.ScanInternal = contCheck.ScanInternal;
                    exists.WholeWord = contCheck.WholeWord;
                    exists.WholeWordSubject = contCheck.WholeWordSubject;

                    // Each child list is synchronised in two passes. The first pass walks the
                    // stored list backwards and removes, and deletes through its repository, every
                    // item that has no incoming match. Walking backwards keeps the positions of
                    // items not yet visited valid after a removal. The second pass adds every
                    // incoming item that has no stored match.
                    IRepository<CCSubject> subs = _ccDal.GetRepositoryFor<CCSubject>();
                    for (int sub = exists.SubjectList.Count - 1; sub >= 0; sub--)
                    {
                        CCSubject subject = exists.SubjectList[sub];
                        // Subjects match on Operand, Words ignoring case, and Index. Example with
                        // equal Operands: stored ('foo', 0) and ('bar', 1), incoming ('FOO', 0)
                        // and ('baz', 1). 'bar' is deleted, 'baz' is added, and 'foo' stays
                        // untouched.
                        CCSubject invalid = contCheck.SubjectList.FirstOrDefault(x => x.Operand == subject.Operand
                                                                                   && x.Words.ToLowerInvariant().Equals(subject.Words.ToLowerInvariant())
                                                                                   && x.Index == subject.Index);
                        if (invalid == null)
                        {
                            exists.SubjectList.Remove(subject);
                            subs.Delete(subject);
                        }
                    }
                    foreach (CCSubject subject in contCheck.SubjectList)
                    {
                        CCSubject exsubject = exists.SubjectList.FirstOrDefault(x => x.Operand == subject.Operand
                                                                                        && x.Words.ToLowerInvariant().Equals(subject.Words.ToLowerInvariant())
                                                                                        && x.Index == subject.Index);
                        if (exsubject == null)
                        {
                            // Incoming subjects are added as the objects they are, carrying
                            // whatever ID they hold, unlike the new-rule branch, which copies
                            // them.
                            exists.SubjectList.Add(subject);
                        }
                    }

                    // Body entries are synchronised with the same three-part key and the same two
                    // passes as subjects.
                    IRepository<CCBody> bodies = _ccDal.GetRepositoryFor<CCBody>();
                    for (int body = exists.BodyList.Count - 1; body >= 0; body--)
                    {
                        CCBody ebody = exists.BodyList[body];
                        CCBody invalid = contCheck.BodyList.FirstOrDefault(x => x.Operand == ebody.Operand
                                                                                && x.Words.ToLowerInvariant().Equals(ebody.Words.ToLowerInvariant())
                                                                                && x.Index == ebody.Index);
                        if (invalid == null)
                        {
                            exists.BodyList.Remove(ebody);
                            bodies.Delete(ebody);
                        }
                    }
                    foreach (CCBody body in contCheck.BodyList)
                    {
                        CCBody exbody = exists.BodyList.FirstOrDefault(x => x.Operand == body.Operand
                                                                            && x.Words.ToLowerInvariant().Equals(body.Words.ToLowerInvariant())
                                                                            && x.Index == body.Index);
                        if (exbody == null)
                        {
                            exists.BodyList.Add(body);
                        }
                    }

                    // Attachments match on the extension alone, ignoring case.
                    IRepository<CCAttachment> atts = _ccDal.GetRepositoryFor<CCAttachment>();
                    for (int att = exists.AttachmentList.Count - 1; att >= 0; att--)
                    {
                        CCAttachment eattachment = exists.AttachmentList[att];
                        CCAttachment invalid = contCheck.AttachmentList.FirstOrDefault(x => x.Extension.ToLowerInvariant().Equals(eattachment.Extension.ToLowerInvariant()));
                        if (invalid == null)
                        {
                            exists.AttachmentList.Remove(eattachment);
                            atts.Delete(eattachment);
                        }
                    }
                    foreach (CCAttachment att in contCheck.AttachmentList)
                    {
                        CCAttachment exattachment = exists.AttachmentList.FirstOrDefault(x => x.Extension.ToLowerInvariant().Equals(att.Extension.ToLowerInvariant()));
                        if (exattachment == null)
                        {
                            exists.AttachmentList.Add(att);
                        }
                    }

                    // Users match on RuleType and UserID, both ignoring case, and the comparison
                    // uses the IDs as rewritten at the start of the method.
                    IRepository<RuleUsers> users = _ccDal.GetRepositoryFor<RuleUsers>();
                    for (int user = exists.Users.Count - 1; user >= 0; user--)
                    {
                        RuleUsers euser = exists.Users[user];
                        RuleUsers invalid = contCheck.Users.FirstOrDefault(x => x.RuleType.ToLowerInvariant().Equals(euser.RuleType.ToLowerInvariant()) && x.UserID.ToLowerInvariant().Equals(euser.UserID.ToLowerInvariant()));
                        if (invalid == null)
                        {
                            exists.Users.Remove(euser);
                            users.Delete(euser);
                        }
                    }
                    foreach (RuleUsers user in contCheck.Users)
                    {
                        RuleUsers exuser = exists.Users.FirstOrDefault(x => x.RuleType.ToLowerInvariant().Equals(user.RuleType.ToLowerInvariant()) && x.UserID.ToLowerInvariant().Equals(user.UserID.ToLowerInvariant()));
                        if (exuser == null)
                        {
                            exists.Users.Add(user);
                        }
                    }

                    // Update saves the overwritten fields; the child deletions and additions were
                    // already applied to the loaded rule and its repositories.
                    ccRepos.Update(exists);
                }
                // This one commit covers either branch together with all child deletions and
                // additions. Any throw before it skips the commit and returns false.
                _ccDal.Commit();
            }
            catch (Exception ex)
            {
                _log.Error("Error Message: {0}", ex.Message);
                _log.Error("Full Details: {0}", ex);
                bOut = false;
            }
            finally
            {
                _ccDal.Close();
            }
            _log.Info("<< AddOrUpdateWholeRule(Success [{0}])", bOut.ToString());
            return bOut;
        }

        /// <summary>
        /// Gets the keyword filtering rule.
        /// </summary>
        /// <param name="pageNumber">The page number.</param>
        /// <param name="pageSize">Size of the page.</param>
        /// <returns>a ContentChecking object if successful, a new ContentChecking object otherwise</returns>
        public ContentChecking GetKeywordFilteringRule(int pageNumber, int pageSize)
        {
            // Returns a single rule: the first rule on the requested page of rules sorted by
            // DisplayName, with pageNumber counted from 1.
            _log.Info(">> GetKeywordFilteringRule(Page Number [{0}] Page Size [{1}] )", pageNumber, pageSize);
            ContentChecking cc = new ContentChecking();
            try
            {
                _ccDal.Open();
                // Take keeps the first pageNumber * pageSize rules, and RemoveRange then drops the
                // earlier pages. With pageSize 1 and pageNumber 3, it keeps three, drops two and
                // returns the third rule. With pageSize 10 and pageNumber 2, it keeps twenty,
                // drops ten and returns the eleventh.
                List<ContentChecking> ccList = (from s in _ccDal.GetRepositoryFor<ContentChecking>()
                                                orderby s.DisplayName
                                                select s).Take(pageNumber * pageSize).ToList();
                ccList.RemoveRange(0, (pageNumber - 1) * pageSize);
                // A page past the last rule leaves the list empty, so this index throws.
                // pageNumber 0 gives RemoveRange a negative count, which also throws. Either way
                // the catch logs the error and the empty ContentChecking created above is
                // returned.
                cc = ccList[0];
                int itemCount = cc.SubjectList.Count + cc.BodyList.Count + cc.AttachmentList.Count + cc.Users.Count;

                // In SMTP mode, each stored UserID on the returned rule is replaced by what
                // GetUserEmail returns for it. If the SMTP handler's Init returns false, the IDs
                // are returned unchanged.
                if (CHelper.IsSMTPMode() && cc.Users != null && cc.Users.Count > 0)
                {
                    using (SmtpUser.CSmtpUser_DBHandler smtpUsers = new SmtpUser.CSmtpUser_DBHandler())
                    {
                        if (smtpUsers.Init(_dbPath))
                        {
                            foreach (RuleUsers users in cc.Users)
                            {
                                users.UserID = smtpUsers.GetUserEmail(users.UserID);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; the caller sees them as a rule with no name and empty
                // lists.
                _log.Error("Failed to search for rules. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex);
            }
            finally
            {
                _ccDal.Close();
            }
            // The exit log shows the DisplayName of the rule being returned, which is empty-valued
            // on the failure path.
            _log.Info("<< GetKeywordFilteringRule(Returning Rule [{0}])", cc.DisplayName);
            return cc;
        }


        /// <summary>
        /// Gets the number of keyword filtering rules.
        /// </summary>
        /// <returns>a count of all rules</returns>
        public int GetNumberOfKeywordFilteringRules()
        {
            _log.Info(">> GetNumberOfKeywordFilteringRules");
            int iOut = 0;
            try
            {
                _ccDal.Open();
                // Counts all stored rules. If counting throws, 0 is returned, which a caller
                // cannot tell apart from an empty table.
                iOut = _ccDal.GetRepositoryFor<ContentChecking>().Count();
            }
            catch (Exception ex)
            {
                _log.Error("Error while retrieving keyword filtering total. Error Message: {0}", ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
            }
            finally
            {
                // Close runs whether the count succeeded or not, as in every other method here.
                _ccDal.Close();
            }

            _log.Info("Keyword Filtering Count [{0}]", iOut);
            _log.Info("<< GetNumberOfKeywordFilteringRules");
            return iOut;
        }
    }
}
