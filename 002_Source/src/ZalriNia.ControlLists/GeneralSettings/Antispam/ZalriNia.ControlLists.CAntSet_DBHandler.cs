/*
 * Reads and writes Antispam settings records through a data access layer that Init creates for a
 * database path. Each operation opens the layer, gets the Antispam repository, works on it, and
 * calls Close in a finally block whether the work succeeded or not. Updates change only IsEnabled
 * on an existing record and never insert one. Reads page through the records ordered by ID. Errors
 * are logged and returned as false, a zero count or an empty Antispam object rather than thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Data;
using System.Data.SqlServerCe;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using MEC.Configuration.Base;
using MEC.Configuration.Base.GeneralSettings;

namespace ZalriNia.ControlLists.GeneralSettings.Antispam
{
    public class CAntSet_DBHandler : IDisposable
    {
        private static Logger.ILoggerEx _log = Logger.LogManager.GetLogger("ZalriNia.ControlLists.Antispam");

        /// <summary>
        /// Stays null until Init runs, and every operation uses it, so Init must be called first;
        /// Dispose and the finalizer release it only when it is set.
        /// </summary>
        private IAntSettDataAccessLayer _stDal = null;

        public CAntSet_DBHandler()
        {
            _log.Info("=================== Antispam ===================");
            _log.Info("Product Version: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion + "File Vesion: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
        }

        ~CAntSet_DBHandler()
        {
            if (_stDal != null)
            {
                _stDal.Dispose();
            }
        }

        public void Dispose()
        {
            if (_stDal != null)
            {
                _stDal.Dispose();
            }
        }
                
        /// <summary>
        /// Each call builds a new data access layer for dbPath and returns the result of that
        /// layer's own Init.
        /// </summary>
        public bool Init(string dbPath)
        {
            _stDal = new CAntSettDataAccessLayer();
            return _stDal.Init(dbPath);
        }

        public virtual bool UpdateRule(MEC.Configuration.Base.GeneralSettings.Antispam stRule)
        {
            _log.Info(">> UpdateRule(Rule Name: [{0}])", stRule.ID.ToString());

            bool retValue = true;            
            
            try
            {
                _stDal.Open();
                IRepository<MEC.Configuration.Base.GeneralSettings.Antispam> repository = _stDal.GetRepositoryFor<MEC.Configuration.Base.GeneralSettings.Antispam>();

                _log.Info("Antispam table obtained");

                // Matches the ID exactly, unlike UpdateWholeRule, which ignores case. When nothing
                // matches, no update or commit happens and the method still returns true.
                MEC.Configuration.Base.GeneralSettings.Antispam antispamRecord = repository.FirstOrDefault(x => x.ID.Equals(stRule.ID));
                
                _log.Info("Rule found [{0}]", antispamRecord == null ? null : antispamRecord.ID.ToString());

                if (antispamRecord != null)
                {
                    // Reassigning ID writes back the same value, since the record was found by an
                    // equal ID; only IsEnabled actually changes.
                    antispamRecord.ID = stRule.ID;
                    antispamRecord.IsEnabled = stRule.IsEnabled;

                    _log.Info("New value (Is enalbed [{0}])", antispamRecord.IsEnabled.ToString());

                    repository.Update(antispamRecord);
                    _stDal.Commit();
                    _log.Info("Rule updated", antispamRecord.IsEnabled.ToString());
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to update database. Error Message: " + ex.Message);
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
        /// Returns a single record: the first record of page pageNumber, where each page holds
        /// pageSize records.
        /// </summary>
        public MEC.Configuration.Base.GeneralSettings.Antispam GetAntispamRule(int pageNumber, int pageSize)
        {
            _log.Info(">> GetAntispamRule(Page Number [{0}] Page Size [{1}] )", pageNumber, pageSize);
            MEC.Configuration.Base.GeneralSettings.Antispam ruleToReturn = new MEC.Configuration.Base.GeneralSettings.Antispam();

            try
            {
                _stDal.Open();
                IRepository<MEC.Configuration.Base.GeneralSettings.Antispam> repository = _stDal.GetRepositoryFor<MEC.Configuration.Base.GeneralSettings.Antispam>();

                List<MEC.Configuration.Base.GeneralSettings.Antispam> rulesToReturn = repository
                    .OrderBy(x => x.ID)
                    .Select(x => new MEC.Configuration.Base.GeneralSettings.Antispam{ID = x.ID,
                        IsEnabled = x.IsEnabled})
                    .ToList();

                // Example with 5 records, pageNumber 2 and pageSize 2: Take(4) keeps records 1 to
                // 4, RemoveRange(0, 2) drops records 1 and 2, and record 3 is returned. With
                // pageNumber 1, nothing is removed and the first record is returned.
                rulesToReturn = rulesToReturn.Take(pageNumber*pageSize).ToList();
                // Some requests throw here or at the index below: fewer records than the removed
                // count, none left over, or pageNumber 0 with its negative count. The catch logs
                // the error and the empty Antispam created above is returned.
                rulesToReturn.RemoveRange(0,(pageNumber-1)*pageSize);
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

            _log.Info("<< GetAntispamRule(Returning Rule [{0}])", ruleToReturn.ID.ToString());

            return ruleToReturn;
        }

        /// <summary>
        /// Counts every Antispam record. On error the count stays 0, which looks the same as an
        /// empty table.
        /// </summary>
        public int GetNumberOfAntispamRules()
        {
            _log.Info(">> GetNumberOfAntispamRules");
            int totalPlugins = 0;

            try
            {
                _stDal.Open();
                totalPlugins = _stDal.GetRepositoryFor<MEC.Configuration.Base.GeneralSettings.Antispam>().Count();
            }
            catch (Exception ex)
            {
                _log.Error("Error while retrieving Plugin Group total. Error Message: {0}", ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
            }
            finally
            {
                _stDal.Close();
            }

            _log.Info("Antispam Settings Count [{0}]", totalPlugins);
            _log.Info("<< GetNumberOfAntispamRules");

            return totalPlugins;
        }
                      
        /// <summary>
        /// Matches the ID case-insensitively and copies only IsEnabled. It commits even when no
        /// record matched, and returns true in that case.
        /// </summary>
        public bool UpdateWholeRule(MEC.Configuration.Base.GeneralSettings.Antispam stRule)
        {
            _log.Info(">> UpdateWholeRule(Rule Name [{0}])", stRule.ID.ToString());
            bool retValue = true;

            try
            {
                _stDal.Open();
                IRepository<MEC.Configuration.Base.GeneralSettings.Antispam> repository = _stDal.GetRepositoryFor<MEC.Configuration.Base.GeneralSettings.Antispam>();

                MEC.Configuration.Base.GeneralSettings.Antispam antispamRecord = repository.FirstOrDefault(x => x.ID.ToLowerInvariant().Equals(stRule.ID.ToLowerInvariant()));

                if (antispamRecord != null)
                {
                    antispamRecord.IsEnabled = stRule.IsEnabled;

                    _log.Info("New value (Is enalbed [{0}])", antispamRecord.IsEnabled.ToString());

                    repository.Update(antispamRecord);
                    _log.Info("Rule updated", antispamRecord.IsEnabled.ToString());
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
