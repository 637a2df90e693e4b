/*
 * Persists plugin group rules, each an ID with an IsEnabled value, through an
 * IGenSettDataAccessLayer that Init creates. Init must run before any other database method, since
 * each one reads _stDal. Every database method opens the layer, gets the PluginGroup repository,
 * works on it and closes the layer in a finally block, so no connection outlives a call. Reads
 * return either one rule, chosen by page, or a row count. Writes look up an existing row by ID and
 * overwrite only its enabled value; they never insert. Failures are logged and turned into a false
 * or default return rather than thrown.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Linq;

using ZalriNia.Logger;
using MEC.Configuration.Base;
using MEC.Configuration.Base.GeneralSettings;
using ZalriNia.ControlLists.ContentFiltering;

namespace ZalriNia.ControlLists.GeneralSettings.PluginGroup
{
    public class CPluSet_DBHandler : IDisposable
    {
        private IGenSettDataAccessLayer _stDal;
        /// <summary>
        /// Stored value for an enabled rule. An incoming IsEnabled of 1 is written as -1, and any
        /// other value, such as 0, is written unchanged.
        /// </summary>
        private const int RuleEnabledValue = -1;

        public CPluSet_DBHandler()
        {
            _log.Info("=================== PluginGroup ===================");
            _log.Info("Product Version: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion + "File Vesion: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
        }

        /// <summary>
        /// The finalizer and Dispose both release the data access layer, but only if Init created
        /// one.
        /// </summary>
        ~CPluSet_DBHandler()
        {
            if (_stDal != null) _stDal.Dispose();
        }

        public void Dispose()
        {
            if (_stDal != null) _stDal.Dispose();
        }

        /// <summary>
        /// Replaces any earlier layer with a new one and returns whether that layer initialised
        /// against dbPath.
        /// </summary>
        public bool Init(string dbPath)
        {
            _stDal = new CGenSettDataAccessLayer();
            return _stDal.Init(dbPath);
        }

        /// <summary>
        /// Virtual so that a subclass can send the change somewhere other than the local table. The
        /// ID match is an exact, case-sensitive Equals. When no row matches, nothing is written or
        /// committed, and the method still returns true.
        /// </summary>
        public virtual bool UpdateRule(MEC.Configuration.Base.GeneralSettings.PluginGroup stRule)
        {

            _log.Info(">> UpdateRule(Rule Name: [{0}])", stRule.ID.ToString());
            bool bStatus = true;
            try
            {
                _stDal.Open();

                IRepository<MEC.Configuration.Base.GeneralSettings.PluginGroup> tblLookup = _stDal.GetRepositoryFor<MEC.Configuration.Base.GeneralSettings.PluginGroup>();
                _log.Info("Plugin Group table obtained");

                MEC.Configuration.Base.GeneralSettings.PluginGroup stoLookup = tblLookup.FirstOrDefault(x => x.ID.Equals(stRule.ID));
                _log.Info("Rule found [{0}]", stoLookup != null ? stoLookup.ID.ToString() : null);

                if (stoLookup != null)
                {
                    stoLookup.ID = stRule.ID;
                    stoLookup.IsEnabled = stRule.IsEnabled == 1 ? RuleEnabledValue : stRule.IsEnabled;
                    _log.Info("New value (Is enalbed [{0}])", stoLookup.IsEnabled.ToString());

                    tblLookup.Update(stoLookup);
                    // Commit runs only after a matching row has been updated.
                    _stDal.Commit();
                    _log.Info("Rule updated", stoLookup.IsEnabled.ToString());
                }
            }
            catch (Exception eDB)
            {
                _log.Error("Failed to update database. Error Message: " + eDB.Message);
                _log.Error("Full Details: {0}", eDB.ToString());
                bStatus = false;
            }
            finally
            {
                _stDal.Close();
            }



            _log.Info("<< UpdateRule({0})", bStatus.ToString());
            return bStatus;
        }

        /// <summary>
        /// Treats pageSize as the width of a page and returns the first entry of the requested
        /// page. Every row is loaded and ordered by ID first, and the paging then happens in
        /// memory.
        /// </summary>
        public MEC.Configuration.Base.GeneralSettings.PluginGroup GetPluginGroupRule(int pageNumber, int pageSize)
        {
            _log.Info(">> GetPluginGroupRule(Page Number [{0}] Page Size [{1}] )", pageNumber, pageSize);

            MEC.Configuration.Base.GeneralSettings.PluginGroup oRule = new MEC.Configuration.Base.GeneralSettings.PluginGroup();
            try
            {
                _stDal.Open();

                IRepository<MEC.Configuration.Base.GeneralSettings.PluginGroup> oDBTable = _stDal.GetRepositoryFor<MEC.Configuration.Base.GeneralSettings.PluginGroup>();
                
                //workaround: Used to get large amount of data
                List<MEC.Configuration.Base.GeneralSettings.PluginGroup> oRules = oDBTable.OrderBy(x => x.ID).Select(x => new MEC.Configuration.Base.GeneralSettings.PluginGroup { ID = x.ID , IsEnabled = x.IsEnabled }).ToList();
                // Example: pageNumber 3 with pageSize 10 keeps the first 30 rows, and RemoveRange
                // then drops the first 20. That leaves rows 21 to 30, so row 21 is returned. With
                // pageSize 1, pageNumber n returns the nth row.
                oRules = oRules.Take(pageNumber * pageSize).ToList();
                // A pageNumber of 0 gives a negative count, and a page that starts past the last
                // row makes the range too large; either one throws here. If the page is empty,
                // oRules[0] throws instead. In each case the exception is caught and the freshly
                // constructed, unpopulated rule is returned.
                oRules.RemoveRange(0, (pageNumber - 1) * pageSize);

                oRule = oRules[0];

            }
            catch (Exception eDBError)
            {
                _log.Error("Failed to search for rules. Error Message: " + eDBError.Message);
                _log.Error("Full Details: {0}", eDBError.ToString());
            }
            finally
            {
                _stDal.Close();
            }


            _log.Info("<< GetPluginGroupRule(Returning Rule [{0}])", oRule.ID.ToString());
            return oRule;
        }

        /// <summary>
        /// gets the plugin group rule's total
        /// Hint: To be called after initializing the db connection
        /// </summary>
        /// <returns>returns the total number for the rules</returns>
        public int GetNumberOfPluginGroupRules()
        {
            _log.Info(">> GetNumberOfPluginGroupRules");
            int iTotal = 0;
            try
            {
                _stDal.Open();

                // On failure iTotal stays 0, so callers get the same value for an error as for an
                // empty table.
                iTotal = _stDal.GetRepositoryFor<MEC.Configuration.Base.GeneralSettings.PluginGroup>().Count();

            }
            catch (Exception eTotal)
            {
                _log.Error("Error while retrieving Plugin Group total. Error Message: {0}", eTotal.Message);
                _log.Error("Full Details: {0}", eTotal.ToString());
            }
            finally
            {
                _stDal.Close();
            }

            _log.Info("PluginGroup Settings Count [{0}]", iTotal);
            _log.Info("<< GetNumberOfPluginGroupRules");
            return iTotal;
        }

        /// <summary>
        /// Differs from UpdateRule in three ways: it matches the ID case-insensitively by lowering
        /// both sides, it is not virtual so subclasses keep this local write, and it commits even
        /// when no row matched. The enabled value is mapped the same way, with 1 stored as -1.
        /// </summary>
        public bool UpdateWholeRule(MEC.Configuration.Base.GeneralSettings.PluginGroup stRule)
        {
            _log.Info(">> UpdateWholeRule(Rule Name [{0}])", stRule.ID.ToString());
            bool bStatus = true;
            try
            {
                _stDal.Open();

                IRepository<MEC.Configuration.Base.GeneralSettings.PluginGroup> tblLookup = _stDal.GetRepositoryFor<MEC.Configuration.Base.GeneralSettings.PluginGroup>();

                MEC.Configuration.Base.GeneralSettings.PluginGroup stoLookup = tblLookup.FirstOrDefault(x => x.ID.ToLowerInvariant().Equals(stRule.ID.ToLowerInvariant()));

                if (stoLookup != null)
                {
                    stoLookup.IsEnabled = stRule.IsEnabled == 1 ? RuleEnabledValue : stRule.IsEnabled;
                    _log.Info("New value (Is enalbed [{0}])", stoLookup.IsEnabled.ToString());

                    tblLookup.Update(stoLookup);
                    _log.Info("Rule updated", stoLookup.IsEnabled.ToString());
                }
                _stDal.Commit();
            }
            catch (Exception eDB)
            {
                _log.Error("Error Message: {0}", eDB.Message);
                _log.Error("Full Details: {0}", eDB);
                bStatus = false;
            }
            finally
            {
                _stDal.Close();
            }

            _log.Info("<< UpdateWholeRule(Success [{0}])", bStatus.ToString());
            return bStatus;
        }
        #region Members
        /// <summary>
        /// Private static logger for this class. The subclass declares its own _log under a
        /// different name.
        /// </summary>
        static private ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.PluginGroup");
        #endregion
    }
}
