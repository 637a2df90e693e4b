/*
 * Keeps the user access list. AddOrUpdateRule and DeleteRule each load the UserManagement object
 * through CHelper, edit its UserList in memory, match entries by SID with GetIndexOfUser, and
 * write the whole object back through CHelper. They save once, after their loop, and only when
 * something changed. If an exception is thrown part way, nothing is saved and the method returns
 * false. GetAccessControlRules loads the same object and returns its list, and disposal only
 * writes a closing log line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Data.SqlServerCe;

using MEC.Configuration.Base;
using MEC.Configuration.Base.GeneralSettings;

using MEC.Sid;


namespace ZalriNia.ControlLists.GeneralSettings.AccessControl
{
    public class CAccSet_DBHandler: IDisposable
    {
        private static Logger.ILoggerEx _log = Logger.LogManager.GetLogger("ZalriNia.ControlLists.AccessControl");
        /// <summary>
        /// The name resolved from a SID is compared with this text. A result equal to it, like an
        /// empty or blank result, means the SID could not be resolved, and the user is skipped with
        /// a warning.
        /// </summary>
        private const string ErrorDefinition = "error";

        public CAccSet_DBHandler()
        {
            _log.Info("=================== Access Control ===================");
            // Logs the product and file version of the executing assembly, read from its file on
            // disk, once for each new instance.
            _log.Info("Product Version: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion + "File Vesion: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
        }

        /// <summary>
        /// The finalizer and Dispose only log a separator line; neither of them releases anything.
        /// </summary>
        ~CAccSet_DBHandler()
        {                        
            _log.Info("=========================================");            
        }

        public void Dispose()
        {            
            _log.Info("=========================================");            
        }

        /// <summary>
        /// Every user whose SID resolves to a name is added or updated, and changed becomes true
        /// for each such user even when the stored values already match. An empty list saves
        /// nothing and returns true.
        /// </summary>
        public virtual bool AddOrUpdateRule(List<MEC.Configuration.Base.User> stUsers)
        {
            _log.Info(">> AddOrUpdateRule");
            bool retValue = true;

            try
            {
                UserManagement um = CHelper.GetUserManagementObject();

                bool changed = false;

                foreach (User user in stUsers)
                {
                    // The loaded object's UsingActiveDirectory setting is passed to the SID
                    // lookup, so that setting decides how the name is resolved.
                    string userNameValidation = GetSId.GetNameFromSid(user.Sid, um.UsingActiveDirectory);
                                        

                    if (!string.IsNullOrWhiteSpace(userNameValidation) && userNameValidation != ErrorDefinition)
                    {

                        // Users added earlier in this loop are already in UserList. So a second
                        // input entry with the same SID updates the entry the first one added
                        // instead of adding a duplicate.
                        int index = GetIndexOfUser(user, um.UserList);
                        if (index < 0)
                        {
                            //Add new user entry
                            um.UserList.Add(user);
                            changed = true;
                            _log.Info("The user with SID ({0}), Username ({1}) was not present, user added.", user.Sid, user.Username);
                        }
                        else
                        {
                            //Update user entry.
                            um.UserList[index].Sid = user.Sid;
                            um.UserList[index].Username = user.Username;
                            um.UserList[index].Locked = user.Locked;
                            um.UserList[index].IsGroup = user.IsGroup;
                            // Roles are replaced, not merged: the stored list is cleared and
                            // refilled in input order, so an input user with no roles leaves the
                            // entry with none.
                            um.UserList[index].RoleName.Clear();

                            foreach (string role in user.RoleName)
                            {
                                um.UserList[index].RoleName.Add(role);
                            }

                            changed = true;
                            _log.Info("The user with SID ({0}), Username ({1}) was present, user updated.", user.Sid, user.Username);
                        }
                    }
                    else
                    {
                        _log.Warn("The user SID ({0}), Username ({1}) is not valid in the local directory and could not be added or updated.",user.Sid, user.Username);
                    }
                }

                // Saving happens once after the loop. The stored object therefore changes all at
                // once or, if an exception is thrown before this point, not at all.
                if (changed)
                {
                    CHelper.SaveUserManagementObject(um);
                    _log.Info("The access control object has been updated.");
                }
                else
                {
                    _log.Info("The access control object did no require changes.");
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to update access control rule. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());

                retValue = false;
            }

            _log.Info("<< AddOrUpdateRule({0})", retValue.ToString());

            return retValue;
        }

        /// <summary>
        /// Each input user removes at most one stored entry, the first one with the same SID, and
        /// unknown SIDs are only logged. stUsers is read for its Count before the try block, so it
        /// must not be null.
        /// </summary>
        public virtual bool DeleteRule(IList<MEC.Configuration.Base.User> stUsers)
        {
            _log.Info(">> DeleteRule(Users count: [{0}])", stUsers.Count);
            bool retValue = true;

            try
            {
                UserManagement um = CHelper.GetUserManagementObject();

                bool changed = false;

                foreach (User user in stUsers)
                {

                    int index = GetIndexOfUser(user, um.UserList);
                    if (index >= 0)
                    {
                        //Remove user entry.
                        um.UserList.RemoveAt(index);
                        changed = true;
                        _log.Info("The user SID ({0}), Username ({1}) was present, user removed.", user.Sid, user.Username);
                    }
                    else
                    {
                        _log.Info("The user SID ({0}), Username ({1}) not present, no need to remove it.", user.Sid, user.Username);
                    }
                }

                if (changed)
                {
                    CHelper.SaveUserManagementObject(um);
                    _log.Info("The access control object has been updated.");
                }
                else
                {
                    _log.Info("The access control object did no require changes.");
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to update access control rule. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());

                retValue = false;
            }


            _log.Info("<< DeleteRule({0})", retValue.ToString());

            return retValue;
        }

        public List<MEC.Configuration.Base.User> GetAccessControlRules()
        {
            _log.Info(">> GetAccessControlRule(Page Number)");            
            List< MEC.Configuration.Base.User> rulesToReturn = new List< MEC.Configuration.Base.User>();

            try
            {
                UserManagement um = CHelper.GetUserManagementObject();

                // The list held by the loaded object is returned as it is. On failure, the empty
                // list created above is returned instead.
                rulesToReturn = um.UserList;
            }
            catch (Exception ex)
            {
                _log.Error("Failed to search for rules. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex);
            }

            _log.Info("<< GetAccessControlRule(Returning Rules Count [{0}])", rulesToReturn.Count());

            return rulesToReturn;
        }

        /// <summary>
        /// Searches linearly, comparing SIDs with case-sensitive string equality, and returns the
        /// first matching index or -1.
        /// </summary>
        private int GetIndexOfUser(User user, List<User> users)
        {
            for (int index = 0; index < users.Count; index++)
            {
                if (users[index].Sid == user.Sid)
                {
                    return index;
                }
            }
            return -1;
        }
    }
}
