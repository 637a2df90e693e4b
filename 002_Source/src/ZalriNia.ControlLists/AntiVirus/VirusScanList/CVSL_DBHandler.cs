/*
 * Reads and writes the single virus scan list settings row and its priority rows through an
 * IAVDataAccessLayer. Init has to run first, because it creates the layer that every other method
 * uses. Each public method opens the layer and works on one repository. It commits only when it
 * writes and closes in a finally block, so no connection stays open between calls. Failures are
 * logged and turned into false, null or an empty list instead of being thrown.
 * CVSL_Multi_DBHandler overrides the two virtual write methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using ZalriNia.ControlLists.DataAccess;
using ZalriNia.Logger;
using MEC.Configuration.Base;
using MEC.Configuration.Base.AntiVirusRules;

namespace ZalriNia.ControlLists.AntiVirus.VirusScanList
{
    public class CVSL_DBHandler : IDisposable
    {
        #region Data Members

        /// <summary>
        /// Static logger shared by every instance; the multi-node subclass declares its own logger,
        /// which hides this one inside its methods.
        /// </summary>
        private static readonly ILoggerEx _log = LogManager.GetLogger("ZalriNia.AntiVirus.VirusScanList");

        /// <summary>
        /// Assigned only by Init and null before it; Dispose and the finalizer check for null
        /// before disposing it.
        /// </summary>
        private IAVDataAccessLayer _avDal;
        private string _dbPath;

        #endregion //Data Members

        #region lifetime

        /// <summary>
        /// Only logs a banner and the executing assembly's product and file versions; no database
        /// work happens until Init.
        /// </summary>
        public CVSL_DBHandler()
        {
            _log.Info("=================== Virus Scan List ===================");
            _log.Info("Product Version: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion + "File Vesion: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
        }

        /// <summary>
        /// Disposes the data layer when the object is collected, then writes the closing banner
        /// line.
        /// </summary>
        ~CVSL_DBHandler()
        {
            if (_avDal != null)
            {
                _avDal.Dispose();
            }
            _log.Info("===============================================================");
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Releases the data layer but leaves the field set.
        /// </summary>
        public void Dispose()
        {
            if (_avDal != null)
            {
                _avDal.Dispose();
            }
        }

        #endregion

        #region Virus Scan List

        /// <summary>
        /// Copies Enabled, ScanThreshold and StopScanEngine from vsRule onto the stored row and
        /// commits; the ID of vsRule is not copied.
        /// </summary>
        public virtual bool UpdateRule(MEC.Configuration.Base.AntiVirusRules.VirusScanList vsRule)
        {
            _log.Info(">> UpdateRule()");

            var success = true;

            try
            {
                _avDal.Open();

                var vsListRepository = _avDal.GetRepositoryFor<MEC.Configuration.Base.AntiVirusRules.VirusScanList>();
                // Only the first row is read, so the table is treated as holding one settings row.
                var vsList = vsListRepository.FirstOrDefault();

                // On an empty table nothing is inserted and success stays true, so the caller
                // still gets true.
                if (vsList != null)
                {
                    vsList.Enabled = vsRule.Enabled;
                    vsList.ScanThreshold = vsRule.ScanThreshold;
                    vsList.StopScanEngine = vsRule.StopScanEngine;

                    vsListRepository.Update(vsList);
                    _avDal.Commit();
                }
            }

            catch (Exception ex)
            {
                _log.Error("Failed to update database. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
                success = false;
            }
            finally
            {
                // Runs on both success and failure, so the layer is closed before the result is
                // returned.
                _avDal.Close();
            }

            _log.Info("<< UpdateRule({0})", success.ToString());
            return success;
        }

        /// <summary>
        /// Returns the stored settings row, or null both when the table is empty and when the read
        /// fails; the caller cannot tell these apart.
        /// </summary>
        public MEC.Configuration.Base.AntiVirusRules.VirusScanList GetVirusScanRule()
        {
            _log.Info(">> GetVirusScanRule()");

            MEC.Configuration.Base.AntiVirusRules.VirusScanList result = null;

            try
            {
                _avDal.Open();

                var vsListRepository = _avDal.GetRepositoryFor<MEC.Configuration.Base.AntiVirusRules.VirusScanList>();
                result = vsListRepository.FirstOrDefault();
            }

            catch (Exception ex)
            {
                _log.Error("Failed to search for rules. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex);
            }
            finally
            {
                _avDal.Close();
            }
            _log.Info("<< GetAdvancedFilteringRule()");
            return result;
        }

        public List<Priority> GetVirusScanListPriorityRules()
        {
            _log.Info(">> GetVirusScanListPriorityRules()");

            // Created before the try block, so a failed read returns an empty list, not null.
            var priority = new List<Priority>();

            try
            {
                _avDal.Open();

                var vsListPriorityRepository = _avDal.GetRepositoryFor<Priority>();
                // ToList runs the query while the layer is still open; a deferred IQueryable
                // handed back would only be enumerated after Close.
                priority = vsListPriorityRepository.ToList();
            }

            catch (Exception ex)
            {
                _log.Error("Failed to search for rules. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex);
            }
            finally
            {
                _avDal.Close();
            }
            _log.Info("<< GetVirusScanListPriorityRules()");
            return priority;
        }

        /// <summary>
        /// Finds the priority row whose RuleId matches, copies only its Index, and commits; with
        /// duplicate RuleIds the first match is updated.
        /// </summary>
        public virtual bool UpdatePriority(Priority priority)
        {
            _log.Info(">> MoveDownPriority()");

            bool success = true;

            try
            {
                _avDal.Open();

                var priorityRepository = _avDal.GetRepositoryFor<Priority>();
                var priorityResult = priorityRepository.Where(p => p.RuleId == priority.RuleId).FirstOrDefault();

                // If no row matches, priorityResult is null and this line throws; the catch logs
                // the error and the method returns false.
                priorityResult.Index = priority.Index;

                priorityRepository.Update(priorityResult);
                _avDal.Commit();
            }

            catch (Exception ex)
            {
                _log.Error("Failed to search for rules. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex);
                success = false;
            }
            finally
            {
                _avDal.Close();
            }
            _log.Info("<< MoveDownPriority()");
            return success;
        }
        #endregion //Virus Scan List

        /// <summary>
        /// Stores the path, builds a new CAVDataAccessLayer and returns that layer's own Init
        /// result. The field is set even when Init returns false.
        /// </summary>
        public bool Init(string dbPath)
        {
            _dbPath = dbPath;
            _avDal = new CAVDataAccessLayer();
            return _avDal.Init(dbPath);
        }
    }
}
