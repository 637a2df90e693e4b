/*
 * Reads and writes the autoupdate proxy settings through a general-settings data access layer that
 * Init creates for a database path. Each operation opens the layer, works on the Autoupdate
 * repository, and closes the layer in a finally block. Updates copy the proxy server, port,
 * credentials and two flags onto an existing record, storing an input flag of 1 as -1, and nothing
 * is ever inserted. Reads page through records ordered by ID, and the count considers only the
 * record with the global ID. Failures are logged and returned as false, zero or an empty object.
 */
using System;
using System.IO;
using System.Linq;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Data.SqlServerCe;
using System.Collections.Generic;
using MEC.Configuration.Base;
using MEC.Configuration.Base.GeneralSettings;

namespace ZalriNia.ControlLists.GeneralSettings.Autoupdate
{
    public class CAutSet_DBHandler : IDisposable
    {
        private static Logger.ILoggerEx _log = Logger.LogManager.GetLogger("ZalriNia.ControlLists.Autoupdate");

        /// <summary>
        /// Stays null until Init runs, so Init must come before every other call; Dispose and the
        /// finalizer release it only when it is set.
        /// </summary>
        private IGenSettDataAccessLayer _stDal = null;

        /// <summary>
        /// Value stored for an enabled flag. An input of 1 is written as this value, so 1 never
        /// reaches the table through these update methods, while 0 and any other value pass through
        /// unchanged.
        /// </summary>
        private const int RuleEnabledValue = -1;

        /// <summary>
        /// ID of the only record that GetNumberOfAutoupdateRules counts.
        /// </summary>
        private const string GlobalRuleId = "<Global>";

        public CAutSet_DBHandler()
        {
            _log.Info("=================== Autoupdate ===================");
            _log.Info("Product Version: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion + "File Vesion: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
        }

        ~CAutSet_DBHandler()
        {
            if (_stDal != null)
            {
                _stDal.Dispose();
            }
        }

        public void Dispose()
        {
            if(_stDal != null)
            {
                _stDal.Dispose();
            }            
        }

        public bool Init(string dbPath)
        {            
            // The layer class comes from the ContentFiltering namespace but is used here only
            // through IGenSettDataAccessLayer.
            _stDal = new ContentFiltering.CGenSettDataAccessLayer();
            return _stDal.Init(dbPath);
        }

        public virtual bool UpdateRule(MEC.Configuration.Base.GeneralSettings.Autoupdate stRule)
        {
            _log.Info(">> UpdateRule(Rule Name: [{0}])", stRule.ID.ToString());

            bool retValue = true;                        

            try
            {
                _stDal.Open();
                IRepository<MEC.Configuration.Base.GeneralSettings.Autoupdate> repository = _stDal.GetRepositoryFor<MEC.Configuration.Base.GeneralSettings.Autoupdate>();

                _log.Info("Autoupdate table obtained");

                // Matches the ID exactly. If no record matches, nothing is written or committed
                // and the method still returns true.
                MEC.Configuration.Base.GeneralSettings.Autoupdate autoupdateRecord = repository.FirstOrDefault(x => x.ID.Equals(stRule.ID));
                
                _log.Info("Rule found [{0}]", autoupdateRecord == null ? null : autoupdateRecord.ID.ToString());

                if (autoupdateRecord != null)
                {
                    // Every proxy field is overwritten, so empty values in stRule replace the
                    // stored ones; the ID is left unchanged.
                    autoupdateRecord.ProxyServer = stRule.ProxyServer;
                    autoupdateRecord.ProxyPort = stRule.ProxyPort;
                    autoupdateRecord.ProxyPassword = stRule.ProxyPassword;
                    autoupdateRecord.ProxyUsername = stRule.ProxyUsername;
                    // Example: an IsProxyEnabled of 1 is stored as -1, 0 stays 0, and -1 stays -1.
                    autoupdateRecord.IsProxyEnabled = (stRule.IsProxyEnabled == 1) ? RuleEnabledValue : stRule.IsProxyEnabled;
                    autoupdateRecord.IsProxyAuthenticationEnabled = (stRule.IsProxyAuthenticationEnabled == 1) ? RuleEnabledValue : stRule.IsProxyAuthenticationEnabled;

                    repository.Update(autoupdateRecord);
                    _stDal.Commit();                                        
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to update database. Error Message: "+ ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
                
                retValue = false;
            }
            finally
            {
                _stDal.Close();
            }

            _log.Info("<< UpdateRule({0})", retValue.ToString());

            return retValue;
        }

        /// <summary>
        /// Returns the one record at page pageNumber, where each page holds pageSize records. Every
        /// proxy field, the password included, is copied into a new object.
        /// </summary>
        public MEC.Configuration.Base.GeneralSettings.Autoupdate GetAutoupdateRule(int pageNumber, int pageSize)
        {
            _log.Info(">> GetAutoupdateRule(Page Number [{0}] Page Size [{1}] )", pageNumber, pageSize);
            MEC.Configuration.Base.GeneralSettings.Autoupdate ruleToReturn = new MEC.Configuration.Base.GeneralSettings.Autoupdate();

            try
            {
                _stDal.Open();
                IRepository<MEC.Configuration.Base.GeneralSettings.Autoupdate> repository = _stDal.GetRepositoryFor<MEC.Configuration.Base.GeneralSettings.Autoupdate>();

                List<MEC.Configuration.Base.GeneralSettings.Autoupdate> rulesToReturn = repository
                    .OrderBy(x => x.ID)
                    .Select(x => new MEC.Configuration.Base.GeneralSettings.Autoupdate{ID = x.ID,
                        IsProxyAuthenticationEnabled = x.IsProxyAuthenticationEnabled,
                        IsProxyEnabled = x.IsProxyEnabled,
                        ProxyServer = x.ProxyServer,
                        ProxyUsername = x.ProxyUsername,
                        ProxyPassword = x.ProxyPassword,
                        ProxyPort = x.ProxyPort})
                    .ToList();

                // Example with 3 records, pageNumber 3 and pageSize 1: Take(3) keeps all three,
                // RemoveRange(0, 2) drops the first two, and the third is returned. A page past
                // the end, or pageNumber 0 with its negative count, throws, and the empty object
                // created above is returned.
                rulesToReturn = rulesToReturn.Take(pageNumber * pageSize).ToList();
                rulesToReturn.RemoveRange(0, (pageNumber - 1) * pageSize);
                ruleToReturn = rulesToReturn[0];
            }
            catch (Exception ex)
            {
                _log.Error("Failed to search for rules. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex);
            }
            finally
            {
                _stDal.Close();
            }

            _log.Info("<< GetAutoupdateRule(Returning Rule [{0}])", ruleToReturn.ID.ToString());

            return ruleToReturn;
        }

        public int GetNumberOfAutoupdateRules()
        {
            _log.Info(">> GetNumberOfAutoupdateRules");
            int totalPlugins = 0;

            try
            {                

                _stDal.Open();
                // Counts only records whose ID equals GlobalRuleId, so other records do not raise
                // the total; errors leave the count at 0.
                totalPlugins = _stDal.GetRepositoryFor<MEC.Configuration.Base.GeneralSettings.Autoupdate>().Count(x => x.ID == GlobalRuleId);
            }
            catch (Exception ex)
            {
                _log.Error("Error while retrieving autoupdatesettings total. Error Message: {0}", ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
            }
            finally
            {
                _stDal.Close();
            }

            _log.Info("Autoupdate Settings Count [{0}]", totalPlugins);
            _log.Info("<< GetNumberOfAutoupdateRules");

            return totalPlugins;
        }

        public bool UpdateWholeRule(MEC.Configuration.Base.GeneralSettings.Autoupdate stRule)
        {
            _log.Info(">> UpdateWholeRule(Rule Name [{0}])", stRule.ID.ToString());
            bool retValue = true;            

            try
            {
                _stDal.Open();
                IRepository<MEC.Configuration.Base.GeneralSettings.Autoupdate> repository = _stDal.GetRepositoryFor<MEC.Configuration.Base.GeneralSettings.Autoupdate>();

                // Unlike UpdateRule, this ID match ignores case, and Commit runs even when no
                // record matched.
                MEC.Configuration.Base.GeneralSettings.Autoupdate autoupdateRecord = repository.FirstOrDefault(x => x.ID.ToLowerInvariant().Equals(stRule.ID.ToLowerInvariant()));

                if (autoupdateRecord != null)
                {
                    autoupdateRecord.ProxyServer = stRule.ProxyServer;
                    autoupdateRecord.ProxyPort = stRule.ProxyPort;
                    autoupdateRecord.ProxyPassword = stRule.ProxyPassword;
                    autoupdateRecord.ProxyUsername = stRule.ProxyUsername;
                    // Applies the same mapping as UpdateRule: an input of 1 becomes
                    // RuleEnabledValue and any other value is stored as given.
                    autoupdateRecord.IsProxyEnabled = (stRule.IsProxyEnabled == 1) ? RuleEnabledValue : stRule.IsProxyEnabled;
                    autoupdateRecord.IsProxyAuthenticationEnabled = (stRule.IsProxyAuthenticationEnabled == 1) ? RuleEnabledValue : stRule.IsProxyAuthenticationEnabled;

                    repository.Update(autoupdateRecord);
                }
                _stDal.Commit();
            }
            catch (Exception ex)
            {
                _log.Error("Error Message: {0}", ex.Message);
                _log.Error("Full Details: {0}", ex);
                
                retValue = false;
            }
            finally
            {
                _stDal.Close();
            }

            _log.Info("<< UpdateWholeRule(Success [{0}])", retValue.ToString());
            return retValue;
        }
    }
}
