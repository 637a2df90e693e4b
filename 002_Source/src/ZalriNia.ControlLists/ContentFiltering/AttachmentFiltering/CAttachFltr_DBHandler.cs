using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using MEC.Configuration.Base;
using MEC.Configuration.Base.ContentFilteringRules;
using ZalriNia.ControlLists.ContentFiltering.AttachmentFiltering;
using ZalriNia.ControlLists.SmtpUser;
using ZalriNia.Logger;

namespace ZalriNia.ControlLists.ContentFiltering.AttachmentFiltering
{
    using AttachmentFiltering = MEC.Configuration.Base.ContentFilteringRules.AttachmentFiltering;

    /// <summary>
    /// Stores attachment filtering rules in the content-filtering database. Rules are found by
    /// DisplayName, ignoring letter case, not by ID. Every method opens the data-access layer and
    /// closes it in finally. Errors are logged and returned as false or a default value, never
    /// thrown. Init must run first.
    /// </summary>
    public class CAttachFltr_DBHandler : IDisposable
    {
        private ICntFltrDataAccessLayer _afDal;

        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.AttachmentFiltering");

        private string _dbPath;
        
        // ================================================================ Constructor and Destructor
        
        public CAttachFltr_DBHandler()
        {
            _log.Info("=================== Attachment Checking ===================");
            _log.Info("Product Version: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion + "File Vesion: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
        }

        ~CAttachFltr_DBHandler()
        {
            if (_afDal != null) _afDal.Dispose();
            _log.Info("===============================================================");
        }

        public void Dispose()
        {
            // clean up anything here
            if (_afDal != null) _afDal.Dispose();
        }

        public bool Init(string dbPath)
        {
            _dbPath = dbPath;
            // dbPath is kept because each SMTP user handler that maps addresses to user IDs is
            // initialised with it.
            _afDal = new CCntFltrDataAccessLayer();
            return _afDal.Init(dbPath);
        }
        
        // ================================================================ Rule Functions
        
        /// <summary>
        /// Adds an Attachment Filtering rule to the database.
        /// </summary>
        /// <param name="afRule">Attachment Filtering rule containing all the information to be added.</param>
        /// <returns>Returns true if add was successful, else false.</returns>
        public virtual bool AddRule(AttachmentFiltering afRule)
        {
            _log.Info(">> AddRule(Rule Name: [{0}])", afRule.DisplayName);

            bool status = true;

            try
            {
                // Open connection
                _afDal.Open();

                // Get the repository
                IRepository<AttachmentFiltering> affRep = _afDal.GetRepositoryFor<AttachmentFiltering>();

                // Check if the rule already exists
                AttachmentFiltering tempRule = affRep.AsQueryable().FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(afRule.DisplayName.ToLowerInvariant()));

                // A rule with the same name in any letter case already exists, so nothing is
                // changed and true is still returned.
                if (tempRule == null)
                {
                    // Ensure that we have preceding and ending "\\" and NO spaces at the end - as well as the log path being set
                    afRule.LogFile = CHelper.VerifyFilePath(afRule.LogFile, "AttachmentFiltering");
                    afRule.MoveToFolder = CHelper.VerifyFolderPath(afRule.MoveToFolder);

                    // Get the maximum priority
                    afRule.Priority = (affRep.Max(x => (int?)x.Priority) ?? 0) + 1;

                    // Set the IDs to 0, as they are invalid and NHibernate will try and match them by ID
                    foreach (AFAttachment att in afRule.AttachmentList)
                    {
                        att.ID = 0;
                    }
                    foreach (RuleUsers rUser in afRule.Users)
                    {
                        rUser.ID = 0;
                    }

                    // Get the UIDs (we may have an email address)
                    if (afRule.Users.Count > 0 && afRule.Users[0].UserID.Contains("@"))
                    {
                        // Only the first user is tested for '@'. If it has one, every user is
                        // looked up; if not, none is.
                        using (CSmtpUser_DBHandler dbHand = new CSmtpUser_DBHandler())
                        {
                            dbHand.Init(_dbPath);

                            foreach (RuleUsers rUser in afRule.Users)
                            {
                                // The caller's RuleUsers objects are changed in place, so
                                // afterwards they hold IDs instead of addresses.
                                rUser.UserID = dbHand.GetUserID(rUser.UserID);
                            }
                        }
                    }

                    // Save the rule
                    affRep.Insert(afRule);

                    _afDal.Commit();
                }
            }
            catch (Exception e)
            {
                _log.Error("Failed to update database. Error Message: " + e.Message);
                _log.Error("Full Details: {0}", e.ToString());

                status = false;
            }
            finally
            {
                _afDal.Close();
            }

            _log.Info("<< AddRule({0})", status.ToString());

            return status;
        }
        
        /// <summary>
        /// Updates an Attachment Filtering rule in the database (rule name, settings, attachment types only)
        /// </summary>
        /// <param name="afRule">Attachment Filtering rule.</param>
        /// <returns>Returns true if update was successful, else false.</returns>
        public virtual bool UpdateRule(AttachmentFiltering afRule)
        {
            _log.Info(">> UpdateRule(Rule Name: [{0}])", afRule.DisplayName);

            bool status = true;

            try
            {
                // Open connection
                _afDal.Open();

                // Get the repository
                IRepository<AttachmentFiltering> affRep = _afDal.GetRepositoryFor<AttachmentFiltering>();

                // Check if the rule exists
                string ruleName = afRule.DisplayName;

                // For a rename, a non-blank OldDisplayName finds the stored rule, and DisplayName
                // becomes its new name.
                if (!string.IsNullOrEmpty(afRule.OldDisplayName) && !string.IsNullOrWhiteSpace(afRule.OldDisplayName))
                {
                    ruleName = afRule.OldDisplayName;
                }

                AttachmentFiltering tempRule = affRep.AsQueryable().FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(ruleName.ToLowerInvariant()));

                // Get server version information
                ExchangeInfoObj exchInfo = CHelper.GetExchangeInfo();

                /*
                 *  E2K7 Mailbox role, E2K10 Hub transport role, E2K13 Mail transport role = C:\Program Files\Microsoft\Exchange Server\Bin\MSExchangeTransport.exe
                 *  E2K10 Edge Transport role, E2K13 Edge Transport = C:\Program Files\Microsoft\Exchange Server\Bin\EdgeTransport.exe
                 *  E2K10 Unified Messaging role = C:\Program Files\Microsoft\Exchange Server\Bin\UMWorkerProcess.exe
                 * 
                 *  => MSExchangeTransport.exe, EdgeTransport.exe, UMWorkerProcess.exe
                */
                if (exchInfo.ModExch == 0 || ((exchInfo.ModExch >= 3) && !exchInfo.IsMailboxServer))
                {
                    // ZalriNia is run from a stand-alone version of SME or SME does not have a mailbox role
                    // Set to false
                    afRule.ScanInternal = false;
                }

                // An unknown name returns true with nothing written. Only the settings below are
                // copied; the stored attachments and users are left as they are.
                if (tempRule != null)
                {
                    // Update settings
                    tempRule.ActionType = afRule.ActionType;
                    tempRule.AttachmentCheckingMode = afRule.AttachmentCheckingMode;
                    tempRule.AutoSanitize = afRule.AutoSanitize;
                    tempRule.Block = afRule.Block;
                    tempRule.CheckAttachEx = afRule.CheckAttachEx;
                    tempRule.CheckFileTypeSize = afRule.CheckFileTypeSize;
                    tempRule.CheckInbound = afRule.CheckInbound;
                    tempRule.CheckOutbound = afRule.CheckOutbound;
                    tempRule.CheckSize = afRule.CheckSize;
                    tempRule.CheckType = afRule.CheckType;
                    tempRule.DisplayName = afRule.DisplayName;
                    tempRule.Enabled = afRule.Enabled;
                    tempRule.ExcludeUsers = afRule.ExcludeUsers;
                    tempRule.Log = afRule.Log;
                    tempRule.LogFile = CHelper.VerifyFilePath(afRule.LogFile, "AttachmentFiltering");
                    tempRule.MaxAttachmentSize = afRule.MaxAttachmentSize;
                    tempRule.MaxFileTypeSize = afRule.MaxFileTypeSize;
                    tempRule.MoveToFolder = CHelper.VerifyFolderPath(afRule.MoveToFolder);
                    tempRule.NotifyManager = afRule.NotifyManager;
                    tempRule.NotifyUser = afRule.NotifyUser;
                    // Priority is taken as given, not recomputed as in AddRule.
                    tempRule.Priority = afRule.Priority;
                    tempRule.ScanFtpHttp = afRule.ScanFtpHttp;
                    tempRule.ScanInternal = afRule.ScanInternal;

                    affRep.Update(tempRule);

                    _afDal.Commit();
                }

            }
            catch (Exception e)
            {
                _log.Error("Failed to update database. Error Message: " + e.Message);
                _log.Error("Full Details: {0}", e.ToString());

                status = false;
            }
            finally
            {
                _afDal.Close();
            }

            _log.Info("<< UpdateRule({0})", status.ToString());

            return status;
        }

        /// <summary>
        /// Deletes a Attachment Filtering rule from the database.
        /// </summary>
        /// <param name="afRule">Attachment Filtering rule to delete.</param>
        /// <returns>Returns true if delete was successful, else false.</returns>
        public virtual bool DeleteRule(AttachmentFiltering afRule)
        {
            _log.Info(">> DeleteRule(Rule Name: [{0}])", afRule.DisplayName);

            bool status = true;
                
            try
            {
                // Open connection
                _afDal.Open();

                // Get the repository
                IRepository<AttachmentFiltering> affRep = _afDal.GetRepositoryFor<AttachmentFiltering>();

                // Check if the rule already exists
                AttachmentFiltering tempRule = affRep.AsQueryable().FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(afRule.DisplayName.ToLowerInvariant()));

                // A missing rule returns true with nothing deleted.
                if (tempRule != null)
                {
                    // First get the UIDs (we may have an email address)
                    if (afRule.Users.Count > 0 && afRule.Users[0].UserID.Contains("@"))
                    {
                        using (CSmtpUser_DBHandler dbHand = new CSmtpUser_DBHandler())
                        {
                            dbHand.Init(_dbPath);

                            foreach (RuleUsers rUser in afRule.Users)
                            {
                                rUser.UserID = dbHand.GetUserID(rUser.UserID);
                            }
                        }
                    }

                    affRep.Delete(tempRule);

                    _afDal.Commit();
                }

            }
            catch (Exception e)
            {
                _log.Error("Failed to update database. Error Message: " + e.Message);
                _log.Error("Full Details: {0}", e.ToString());

                status = false;
            }
            finally
            {
                _afDal.Close();
            }
            
            _log.Info("<< DeleteRule({0})", status.ToString());
            
            return status;
        }
        
        // ================================================================ Rule Users
        
        /// <summary>
        /// Adds one user to an Attachment Filtering Rule.
        /// </summary>
        /// <param name="ruleUser">RuleUser object containing the user information to be added.</param>
        /// <returns>Returns true if add was successful, else false.</returns>
        public virtual bool AddRuleUser(RuleUsers ruleUser)
        {
            _log.Info(">> AddRuleUser(User ID: [{0}] - Rule Name: [{1}])", ruleUser.UserID, ruleUser.RuleDisplayName);

            List<RuleUsers> ruleUsers = new List<RuleUsers>();

            ruleUsers.Add(ruleUser);

            return AddRuleUser(ruleUsers);
        }

        /// <summary>
        /// Adds multiple user(s) to an Attachment Filtering rule
        /// </summary>
        /// <param name="ruleUsers">List of RuleUser objects.</param>
        /// <returns>Returns true if add was successful, else false.</returns>
        public bool AddRuleUser(List<RuleUsers> ruleUsers)
        {
            // Every entry goes to the rule named by the first entry's RuleDisplayName; the other
            // entries' rule names are never read. An empty list returns true without opening the
            // database.
            _log.Info(">> AddRuleUsers(Number of Users: [{0}])", ruleUsers.Count);

            if (ruleUsers.Count == 0)
            {
                _log.Warn("<< AddRuleUser(No users to add!)");
                return true;
            }

            bool status = true;
            
            try
            {
                // Open connection
                _afDal.Open();

                // Get the repository
                IRepository<AttachmentFiltering> affRep = _afDal.GetRepositoryFor<AttachmentFiltering>();

                // Check if the rule exists
                AttachmentFiltering tempRule = affRep.AsQueryable().FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(ruleUsers[0].RuleDisplayName.ToLowerInvariant()));

                if (tempRule != null)
                {
                    bool needToUpdate = false;

                    // First get the UIDs
                    if (ruleUsers[0].UserID.Contains("@"))
                    {
                        using (CSmtpUser_DBHandler dbHand = new CSmtpUser_DBHandler())
                        {
                            dbHand.Init(_dbPath);

                            foreach (RuleUsers rUser in ruleUsers)
                            {
                                if (rUser.UserID.Contains("@"))
                                {
                                    rUser.UserID = dbHand.GetUserID(rUser.UserID);
                                }
                            }
                        }
                    }

                    // There can technically be multiple users
                    foreach (RuleUsers ruleUser in ruleUsers)
                    {
                        // Check if the user already exists
                        RuleUsers tempRuleUser = tempRule.Users.FirstOrDefault(x => x.UserID.ToLowerInvariant().Equals(ruleUser.UserID.ToLowerInvariant()));

                        if (tempRuleUser == null)
                        {
                            // This user does not exist
                            tempRule.Users.Add(ruleUser);

                            needToUpdate = true;
                        }
                    }

                    // Only update if needed
                    if (needToUpdate)
                    {
                        affRep.Insert(tempRule);

                        _afDal.Commit();
                    }
                }

            }
            catch (Exception e)
            {
                _log.Error("Failed to update database. Error Message: " + e.Message);
                _log.Error("Full Details: {0}", e.ToString());

                status = false;
            }
            finally
            {
                _afDal.Close();
            }

            _log.Info("<< AddRuleUser({0})", status.ToString());

            return status;
        }
        
        /// <summary>
        /// Deletes one user from an Attachment Filtering rule.
        /// </summary>
        /// <param name="ruleUser">RuleUser object containing the user information to be deleted.</param>
        /// <returns>Returns true if delete was successful, else false.</returns>
        public virtual bool DeleteRuleUser(RuleUsers ruleUser)
        {
            _log.Info(">> DeleteRuleUser(User ID: [{0}] - Rule Name: [{1}])", ruleUser.UserID, ruleUser.RuleDisplayName);

            List<RuleUsers> ruleUsers = new List<RuleUsers>();

            ruleUsers.Add(ruleUser);

            return DeleteRuleUser(ruleUsers);
        }

        /// <summary>
        /// Deletes multiple user(s) from an Attachment Filtering rule
        /// </summary>
        /// <param name="ruleUsers">List of RuleUser objects.</param>
        /// <returns>Returns true if delete was successful, else false.</returns>
        public bool DeleteRuleUser(List<RuleUsers> ruleUsers)
        {
            // As in AddRuleUser, the rule is found by the first entry's RuleDisplayName, and an
            // empty list returns true.
            _log.Info(">> DeleteRuleUser(Number of Users: [{0}])", ruleUsers.Count);

            if (ruleUsers.Count == 0)
            {
                _log.Warn("<< DeleteRuleUser(No users to delete!)");
                return true;
            }

            bool status = true;
            
            try
            {
                // Open connection
                _afDal.Open();

                // Get the repository
                IRepository<AttachmentFiltering> affRep = _afDal.GetRepositoryFor<AttachmentFiltering>();

                // Check if the rule exists
                AttachmentFiltering tempRule = affRep.AsQueryable().FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(ruleUsers[0].RuleDisplayName.ToLowerInvariant()));

                if (tempRule != null)
                {
                    if (ruleUsers[0].UserID.Contains("@"))
                    {
                        using (CSmtpUser_DBHandler dbHand = new CSmtpUser_DBHandler())
                        {
                            dbHand.Init(_dbPath);

                            foreach (RuleUsers rUser in ruleUsers)
                            {
                                if (rUser.UserID.Contains("@"))
                                {
                                    rUser.UserID = dbHand.GetUserID(rUser.UserID);
                                }
                            }
                        }
                    }
                    
                    // Start the user deletion process
                    // Get the Rule User repository
                    IRepository<RuleUsers> ruRep = _afDal.GetRepositoryFor<RuleUsers>();

                    // Remove each user
                    foreach (RuleUsers ruleUser in ruleUsers)
                    {
                        // A user is removed only when both RuleType and UserID match, ignoring
                        // letter case.
                        RuleUsers tempRuleUser = tempRule.Users.FirstOrDefault(x => x.RuleType.ToLowerInvariant().Equals(ruleUser.RuleType.ToLowerInvariant()) && x.UserID.ToLowerInvariant().Equals(ruleUser.UserID.ToLowerInvariant()));

                        if (tempRuleUser != null)
                        {
                            // Remove it from the rule, so the next call to update will not trigger a save for it!
                            tempRule.Users.Remove(tempRuleUser);

                            // Delete the user
                            ruRep.Delete(tempRuleUser);
                        }
                    }

                    // We NEED to call update on the rule, so the next time we "ask" it if we have the user, it will not return true.
                    // Otherwise, we will get the error: "null id in ZalriNia.Configuration.Base.ContentFilteringRules.RuleUsers entry (don't flush the Session after an exception occurs)"
                    _afDal.GetRepositoryFor<AttachmentFiltering>().Update(tempRule);

                    _afDal.Commit();
                }

            }
            catch (Exception e)
            {
                _log.Error("Failed to update database. Error Message: " + e.Message);
                _log.Error("Full Details: {0}", e.ToString());

                status = false;
            }
            finally
            {
                _afDal.Close();
            }
            
            _log.Info("<< DeleteRuleUser({0})", status.ToString());
            
            return status;
        }

        // ================================================================ Attachments
        
        /// <summary>
        /// Adds one attachment to an Attachment Filtering Rule.
        /// </summary>
        /// <param name="attachment">Attachment object containing the attachment information to be added.</param>
        /// <returns>Returns true if add was successful, else false.</returns>
        public virtual bool AddAttachment(AFAttachment attachment)
        {
            _log.Info(">> AddAttachment(Extension: [{0}] - Rule Name: [{1}])", attachment.Item, attachment.RuleDisplayName);

            List<AFAttachment> attachments = new List<AFAttachment>();

            attachments.Add(attachment);

            return AddAttachment(attachments);
        }

        /// <summary>
        /// Adds multiple attachment(s) to an Attachment Filtering rule
        /// </summary>
        /// <param name="attachments">List of Attachment objects.</param>
        /// <returns>Returns true if add was successful, else false.</returns>
        public bool AddAttachment(List<AFAttachment> attachments)
        {
            // All attachments go to the rule named by the first entry. An empty list makes
            // attachments[0] throw; that is logged and returns false.
            _log.Info(">> AddAttachment(Number of attachments: [{0}])", attachments.Count);

            bool status = true;
            
            try
            {
                // Open connection
                _afDal.Open();

                // Get the repository
                IRepository<AttachmentFiltering> affRep = _afDal.GetRepositoryFor<AttachmentFiltering>();

                // Check if the rule exists
                AttachmentFiltering tempRule = affRep.AsQueryable().FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(attachments[0].RuleDisplayName.ToLowerInvariant()));

                if (tempRule != null)
                {
                    bool needToUpdate = false;

                    // There can technically be multiple attachments
                    foreach (AFAttachment att in attachments)
                    {
                        // Check if the attachment already exists in this rule
                        AFAttachment tempAtt = tempRule.AttachmentList.FirstOrDefault(x => x.Item.ToLowerInvariant().Equals(att.Item.ToLowerInvariant()));

                        if (tempAtt == null)
                        {
                            // This attachment does not exist
                            tempRule.AttachmentList.Add(att);

                            needToUpdate = true;
                        }
                    }

                    // Only update if needed
                    if (needToUpdate)
                    {
                        affRep.Insert(tempRule);

                        _afDal.Commit();
                    }
                }

            }
            catch (Exception e)
            {
                _log.Error("Failed to update database. Error Message: " + e.Message);
                _log.Error("Full Details: {0}", e.ToString());

                status = false;
            }
            finally
            {
                _afDal.Close();
            }

            _log.Info("<< AddAttachment({0})", status.ToString());

            return status;
        }
        
        /// <summary>
        /// Deletes one attachment from an Attachment Filtering rule.
        /// </summary>
        /// <param name="attachment">Attachment object containing the attachment information to be deleted.</param>
        /// <returns>Returns true if delete was successful, else false.</returns>
        public virtual bool DeleteAttachment(AFAttachment attachment)
        {
            _log.Info(">> DeleteAttachment(Extension: [{0}] - Rule Name: [{1}])", attachment.Item, attachment.RuleDisplayName);

            List<AFAttachment> attachments = new List<AFAttachment>();

            attachments.Add(attachment);

            return DeleteAttachment(attachments);
        }

        /// <summary>
        /// Deletes multiple attachment(s) from an Attachment Filtering rule
        /// </summary>
        /// <param name="attachments">List of Attachment objects.</param>
        /// <returns>Returns true if delete was successful, else false.</returns>
        public bool DeleteAttachment(List<AFAttachment> attachments)
        {
            // The rule is found by the first entry's RuleDisplayName. An empty list throws at
            // attachments[0], and the call returns false.
            _log.Info(">> DeleteAttachment(Number of Attachments: [{0}])", attachments.Count);

            bool status = true;
            
            try
            {
                // Open connection
                _afDal.Open();

                // Get the repository
                IRepository<AttachmentFiltering> affRep = _afDal.GetRepositoryFor<AttachmentFiltering>();

                // Check if the rule exists
                AttachmentFiltering tempRule = affRep.AsQueryable().FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(attachments[0].RuleDisplayName.ToLowerInvariant()));

                if (tempRule != null)
                {
                    // Start the attachment deletion process
                    // Get the Attachment repository
                    IRepository<AFAttachment> attRep = _afDal.GetRepositoryFor<AFAttachment>();

                    // Remove each attachment
                    foreach (AFAttachment attachment in attachments)
                    {
                        AFAttachment tempAtt = tempRule.AttachmentList.FirstOrDefault(x => x.Item.ToLowerInvariant().Equals(attachment.Item.ToLowerInvariant()));

                        if (tempAtt != null)
                        {
                            // Remove it from the rule, so the next call to update will not trigger a save for it!
                            tempRule.AttachmentList.Remove(tempAtt);

                            // Delete the attachment
                            attRep.Delete(tempAtt);
                        }
                    }                   

                    // We NEED to call update on the rule, so the next time we "ask" it if we have the attachment, it will not return true.
                    // Otherwise, we will get the error: "null id in ZalriNia.Configuration.Base.ContentFilteringRules.AttachmentFiltering entry (don't flush the Session after an exception occurs)"
                    _afDal.GetRepositoryFor<AttachmentFiltering>().Update(tempRule);

                    _afDal.Commit();
                }

            }
            catch (Exception e)
            {
                _log.Error("Failed to update database. Error Message: " + e.Message);
                _log.Error("Full Details: {0}", e.ToString());

                status = false;
            }
            finally
            {
                _afDal.Close();
            }

            _log.Info("<< DeleteAttachment({0})", status.ToString());

            return status;
        }

        /// <summary>
        /// Adds a attachment filtering rule, updating one if it already exists
        /// </summary>
        /// <param name="afRule">AttachmentFiltering that should be saved</param>
        /// <returns>true if succesful</returns>
        public bool AddOrUpdateWholeRule(AttachmentFiltering afRule)
        {
            // Creates the rule when no rule of that name exists. Otherwise it replaces the stored
            // settings and aligns the attachments and users with afRule, keeping matching child
            // rows so their IDs stay the same.
            _log.Info(">> AddOrUpdateWholeRule(Rule Name [{0}])", afRule.DisplayName);

            bool status = true;

            try
            {
                // First get the UIDs of the users
                // First get the UIDs (we may have an email address)
                if (afRule.Users.Count > 0 && afRule.Users[0].UserID.Contains("@"))
                {
                    using (CSmtpUser_DBHandler dbHand = new CSmtpUser_DBHandler())
                    {
                        dbHand.Init(_dbPath);

                        foreach (RuleUsers rUser in afRule.Users)
                        {
                            rUser.UserID = dbHand.GetUserID(rUser.UserID);
                        }
                    }
                }

                _afDal.Open();

                // Get the repository
                IRepository<AttachmentFiltering> afRep = _afDal.GetRepositoryFor<AttachmentFiltering>();
                
                // Check if the rule already exists
                AttachmentFiltering tempRule = afRep.AsQueryable().FirstOrDefault(x => x.DisplayName.ToLowerInvariant().Equals(afRule.DisplayName.ToLowerInvariant()));

                // Get server version information
                ExchangeInfoObj exchInfo = CHelper.GetExchangeInfo();

                /*
                 *  E2K7 Mailbox role, E2K10 Hub transport role, E2K13 Mail transport role = C:\Program Files\Microsoft\Exchange Server\Bin\MSExchangeTransport.exe
                 *  E2K10 Edge Transport role, E2K13 Edge Transport = C:\Program Files\Microsoft\Exchange Server\Bin\EdgeTransport.exe
                 *  E2K10 Unified Messaging role = C:\Program Files\Microsoft\Exchange Server\Bin\UMWorkerProcess.exe
                 * 
                 *  => MSExchangeTransport.exe, EdgeTransport.exe, UMWorkerProcess.exe
                */
                if (exchInfo.ModExch == 0 || ((exchInfo.ModExch >= 3) && !exchInfo.IsMailboxServer))
                {
                    // ZalriNia is run from a stand-alone version of SME or SME does not have a mailbox role
                    // Set to false
                    afRule.ScanInternal = false;
                }

                if (tempRule == null)
                {
                    // Create the rule
                    AttachmentFiltering newRule = new AttachmentFiltering()
                    {
                        ActionType = afRule.ActionType,
                        AttachmentCheckingMode = afRule.AttachmentCheckingMode,
                        AutoSanitize = afRule.AutoSanitize,
                        Block = afRule.Block,
                        CheckAttachEx = afRule.CheckAttachEx,
                        CheckFileTypeSize = afRule.CheckFileTypeSize,
                        CheckInbound = afRule.CheckInbound,
                        CheckOutbound = afRule.CheckOutbound,
                        CheckSize = afRule.CheckSize,
                        CheckType = afRule.CheckType, 
                        DisplayName = afRule.DisplayName,
                        Enabled = afRule.Enabled,
                        ExcludeUsers = afRule.ExcludeUsers,
                        Log = afRule.Log,
                        LogFile = CHelper.VerifyFilePath(afRule.LogFile, "AttachmentFiltering"),
                        MaxAttachmentSize = afRule.MaxAttachmentSize,
                        MaxFileTypeSize = afRule.MaxFileTypeSize,
                        MoveToFolder = CHelper.VerifyFolderPath(afRule.MoveToFolder),
                        NotifyManager = afRule.NotifyManager,
                        NotifyUser = afRule.NotifyUser,
                        Priority = afRule.Priority,
                        ScanFtpHttp = afRule.ScanFtpHttp,
                        ScanInternal = afRule.ScanInternal
                    };

                    // Add the attachments
                    // We DO NOT set the ID! This will cause NHibernate to throw an exception if the ID already exists. We CREATE A NEW RULE, thus, we cannot
                    // duplicate any IDs!
                    foreach (AFAttachment att in afRule.AttachmentList)
                    {
                        newRule.AttachmentList.Add(new AFAttachment() { Item = att.Item });
                    }
                    // Add the users
                    // We DO NOT set the ID! This will cause NHibernate to throw an exception if the ID already exists. We CREATE A NEW RULE, thus, we cannot
                    // duplicate any IDs!
                    foreach (RuleUsers ru in afRule.Users)
                    {
                        newRule.Users.Add(new RuleUsers() { UserID = ru.UserID, RuleType = ru.RuleType });
                    }

                    // Create the rule
                    afRep.Insert(newRule);
                }
                else
                {
                    tempRule.ActionType = afRule.ActionType;
                    tempRule.AttachmentCheckingMode = afRule.AttachmentCheckingMode;
                    tempRule.AutoSanitize = afRule.AutoSanitize;
                    tempRule.Block = afRule.Block;
                    tempRule.CheckAttachEx = afRule.CheckAttachEx;
                    tempRule.CheckFileTypeSize = afRule.CheckFileTypeSize;
                    tempRule.CheckInbound = afRule.CheckInbound;
                    tempRule.CheckOutbound = afRule.CheckOutbound;
                    tempRule.CheckSize = afRule.CheckSize;
                    tempRule.CheckType = afRule.CheckType;
                    tempRule.DisplayName = afRule.DisplayName;
                    tempRule.Enabled = afRule.Enabled;
                    tempRule.ExcludeUsers = afRule.ExcludeUsers;
                    tempRule.Log = afRule.Log;
                    tempRule.LogFile = CHelper.VerifyFilePath(afRule.LogFile, "AttachmentFiltering");
                    tempRule.MaxAttachmentSize = afRule.MaxAttachmentSize;
                    tempRule.MaxFileTypeSize = afRule.MaxFileTypeSize;
                    tempRule.MoveToFolder = CHelper.VerifyFolderPath(afRule.MoveToFolder);
                    tempRule.NotifyManager = afRule.NotifyManager;
                    tempRule.NotifyUser = afRule.NotifyUser;
                    tempRule.Priority = afRule.Priority;
                    tempRule.ScanFtpHttp = afRule.ScanFtpHttp;
                    tempRule.ScanInternal = afRule.ScanInternal;

                    // Update attachments
                    // This is a bit more complicated, since we don't want to delete and re-add everything to prevent
                    // causing synchronization issues across nodes
                    IRepository<AFAttachment> attRep = _afDal.GetRepositoryFor<AFAttachment>();

                    // Remove those that have been deleted
                    for (int i = tempRule.AttachmentList.Count - 1; i >= 0; i--)
                    {
                        AFAttachment att = tempRule.AttachmentList[i];

                        AFAttachment existingAttachment = afRule.AttachmentList.FirstOrDefault(x => x.Item.ToLowerInvariant().Equals(att.Item.ToLowerInvariant()));

                        if (existingAttachment == null)
                        {
                            // Remove it from the rule, so the next call to update will not trigger a save for it!
                            tempRule.AttachmentList.Remove(att);

                            // Delete the attachment
                            attRep.Delete(att);
                        }
                    }

                    // Add those that are missing
                    foreach (AFAttachment afAtt in afRule.AttachmentList)
                    {
                        AFAttachment att = tempRule.AttachmentList.FirstOrDefault(x => x.Item.ToLowerInvariant().Equals(afAtt.Item.ToLowerInvariant()));

                        if (att == null)
                        {
                            // The caller's AFAttachment object is attached as it is, ID included.
                            tempRule.AttachmentList.Add(afAtt);
                        }
                    }

                    // Update users
                    // This is a bit more complicated, since we don't want to delete and re-add everything to prevent
                    // causing synchronization issues across nodes
                    IRepository<RuleUsers> ruRep = _afDal.GetRepositoryFor<RuleUsers>();
                    
                    // Remove those that have been deleted
                    for (int i = tempRule.Users.Count - 1; i >= 0; i--)
                    {
                        RuleUsers user = tempRule.Users[i];

                        // The same user under another RuleType counts as a different entry and is
                        // removed.
                        RuleUsers afUsr = afRule.Users.FirstOrDefault(x => x.RuleType.ToLowerInvariant().Equals(user.RuleType.ToLowerInvariant()) && x.UserID.ToLowerInvariant().Equals(user.UserID.ToLowerInvariant()));

                        if (afUsr == null)
                        {
                            // Remove it from the rule, so the next call to update will not trigger a save for it!
                            tempRule.Users.Remove(user);

                            // Delete the user
                            ruRep.Delete(user);
                        }
                    }

                    // Add those that are missing
                    foreach (RuleUsers afUsr in afRule.Users)
                    {
                        RuleUsers user = tempRule.Users.FirstOrDefault(x => x.RuleType.ToLowerInvariant().Equals(afUsr.RuleType.ToLowerInvariant()) && x.UserID.ToLowerInvariant().Equals(afUsr.UserID.ToLowerInvariant()));

                        if (user == null)
                        {
                            // The caller's RuleUsers object is attached as it is, ID included.
                            tempRule.Users.Add(afUsr);
                        }
                    }
                    
                    // Update the rule
                    afRep.Update(tempRule);
                }

                // One commit covers both the create and the update branch.
                _afDal.Commit();

            }
            catch (Exception e)
            {
                _log.Error("Error Message: {0}", e.Message);
                _log.Error("Full Details: {0}", e.ToString());
                status = false;
            }
            finally
            {
                _afDal.Close();
            }

            _log.Info("<< AddOrUpdateWholeRule(Success [{0}])", status.ToString());

            return status;
        }

        /// <summary>
        /// Get the attachment filtering rule saved in the database
        /// </summary>
        /// <param name="pageNumber">Current Page Number</param>
        /// <param name="pageSize">Page Size per page</param>
        /// <returns>The rule at the start of the requested page</returns>
        public AttachmentFiltering GetAttachmentFilteringRule(int pageNumber, int pageSize)
        {
            // Each page holds whole rules ordered by DisplayName, and the first rule of the page
            // is returned. pageNumber starts at 1. For example, page 3 of size 10 loads the first
            // 30 rules, drops 20 and returns the 21st.
            _log.Info(">> GetAttachmentFilteringRule(Page Number [{0}] Page Size [{1}] )", pageNumber, pageSize);

            AttachmentFiltering afRule = new AttachmentFiltering();

            try
            {
                // Open connection
                _afDal.Open();
                IRepository<AttachmentFiltering> afRep = _afDal.GetRepositoryFor<AttachmentFiltering>();

                var q1 = (from afs in afRep.AsQueryable()
                         orderby afs.DisplayName
                         select afs).Take(pageNumber * pageSize).ToList();

                q1.RemoveRange(0, (pageNumber - 1) * pageSize);

                // A page past the end leaves q1 empty, and pageNumber 0 makes RemoveRange throw.
                // Either way the error is logged and the empty rule created above is returned.
                afRule = q1[0];

                int userCount = afRule.AttachmentList.Count + afRule.Users.Count;

                // In SMTP mode, stored user IDs are turned back into email addresses. If the user
                // handler fails to initialise, the IDs are returned unchanged.
                if (CHelper.IsSMTPMode() && afRule.Users != null && afRule.Users.Count > 0)
                {
                    using (CSmtpUser_DBHandler dbHand = new CSmtpUser_DBHandler())
                    {
                        if (dbHand.Init(_dbPath))
                        {
                            foreach (RuleUsers rUser in afRule.Users)
                            {
                                rUser.UserID = dbHand.GetUserEmail(rUser.UserID);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("Failed to search for rules. Error Message: " + e.Message);
                _log.Error("Full Details: {0}", e);
            }
            finally
            {
                _afDal.Close();
            }

            _log.Info("<< GetAttachmentFilteringRule(Returning Rule [{0}])", afRule.DisplayName);

            return afRule;
        
        }
        
        /// <summary>
        /// Gets the number of  Attachment Filtering Rules present in the database.
        /// </summary>
        /// <returns>Total number of rules, 0 if error.</returns>
        public int GetNumberOfAttachmentFilteringRules()
        {

            // Returns 0 on error, the same value as an empty table.
            _log.Info(">> GetNumberOfAttachmentFilteringRules");

            int keywordFilteringCount = 0;

            try
            {
                // Open connection
                _afDal.Open();
                IRepository<AttachmentFiltering> afRep = _afDal.GetRepositoryFor<AttachmentFiltering>();

                keywordFilteringCount = afRep.AsQueryable().Count();
            }
            catch (Exception e)
            {
                _log.Error("Error while retrieving keyword filtering total. Error Message: {0}", e.Message);
                _log.Error("Full Details: {0}", e.ToString());
            }
            finally
            {
                _afDal.Close();
            }

            _log.Info("Keyword Filtering Count [{0}]", keywordFilteringCount);

            _log.Info("<< GetNumberOfAttachmentFilteringRules");

            return keywordFilteringCount;
        }
    }
    
}
