/*
 * Stores the general settings record, a GeneralSettingsSync with ID, AdministratorEmail and
 * Serial, through an IGenSettDataAccessLayer created by Init, which must run first. Database
 * methods open the layer, get the GeneralSettingsSync repository and close the layer in a finally
 * block; exceptions become logged false or default returns. AddRule and DeleteRule write nothing
 * and return true, so UpdateRule and AddOrUpdateWholeRule are the only writers. Both merge
 * incoming fields into an existing row with the same rule: an empty Serial or an empty
 * AdministratorEmail means the stored value is kept. Only AddOrUpdateWholeRule inserts a missing
 * row.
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

namespace ZalriNia.ControlLists.GeneralSettings.Settings
{
    public class CGenSet_DBHandler : IDisposable
    {
        private IGenSettDataAccessLayer _stDal;

        public CGenSet_DBHandler()
        {
            _log.Info("=================== General Settings ===================");
            _log.Info("Product Version: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion + "File Vesion: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
        }

        /// <summary>
        /// Besides releasing the layer, the finalizer logs a closing separator line.
        /// </summary>
        ~CGenSet_DBHandler()
        {
            if (_stDal != null) _stDal.Dispose();
            _log.Info("===============================================================");
        }

        public void Dispose()
        {
            if (_stDal != null) _stDal.Dispose();
        }

        public bool Init(string dbPath)
        {
            _stDal = new CGenSettDataAccessLayer();
            return _stDal.Init(dbPath);
        }

        /// <summary>
        /// Virtual so that a subclass can record the addition elsewhere. Here it only logs and
        /// returns true.
        /// </summary>
        public virtual bool AddRule(MEC.Configuration.Base.GeneralSettings.GeneralSettingsSync stRule)
        {
            _log.Info(">> AddRule");
            bool bStatus = true;
            try
            {
                _log.Info("Not required for this rule.");
            }
            catch (Exception eDB)
            {
                _log.Error("Failed to update database. Error Message: " + eDB.Message);
                _log.Error("Full Details: {0}", eDB.ToString());
                bStatus = false;
            }

            _log.Info("<< AddRule({0})", bStatus.ToString());
            return bStatus;
        }

        /// <summary>
        /// Uses an exact, case-sensitive ID match. On a miss nothing is written and true is
        /// returned.
        /// </summary>
        public virtual bool UpdateRule(MEC.Configuration.Base.GeneralSettings.GeneralSettingsSync stRule)
        {

            _log.Info(">> UpdateRule(Rule Name: [{0}])", stRule.ID.ToString());
            bool bStatus = true;
            try
            {
                _stDal.Open();

                IRepository<MEC.Configuration.Base.GeneralSettings.GeneralSettingsSync> tblLookup = _stDal.GetRepositoryFor<MEC.Configuration.Base.GeneralSettings.GeneralSettingsSync>();
                _log.Info("Table obtained");

                MEC.Configuration.Base.GeneralSettings.GeneralSettingsSync stoLookup = tblLookup.FirstOrDefault(x => x.ID.Equals(stRule.ID));
                _log.Info("Rule found [{0}]", stoLookup != null ? stoLookup.AdministratorEmail : null);

                if (stoLookup != null)
                {
                   // Merge rule: an empty Serial means only the email changes; otherwise an empty
                   // email means only the serial changes; otherwise both change. Example: Serial
                   // "" with email "a" keeps the stored serial and stores "a". With both fields
                   // empty, the stored email becomes empty and the serial is kept. The checks
                   // compare against String.Empty, so a null field does not count as empty and is
                   // copied over.
                   if (stRule.Serial == String.Empty)
                   {
                       stoLookup.AdministratorEmail = stRule.AdministratorEmail;
                   }
                   else if (stRule.AdministratorEmail == String.Empty)
                   {
                       stoLookup.Serial = stRule.Serial;
                   }
                   else
                   {
                       stoLookup.AdministratorEmail = stRule.AdministratorEmail;
                       stoLookup.Serial = stRule.Serial;
                   }
                    tblLookup.Update(stoLookup);
                    _stDal.Commit();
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
        /// Virtual for the same reason as AddRule. It changes no data and returns true.
        /// </summary>
        public virtual bool DeleteRule(MEC.Configuration.Base.GeneralSettings.GeneralSettingsSync stRule)
        {
            _log.Info(">> DeleteRule(Rule Name: [{0}])", stRule.ID.ToString());
            bool bStatus = true;

            try
            {
                _log.Info("Not required for this rule.");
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


            _log.Info("<< DeleteRule({0})", bStatus.ToString());
            return bStatus;
        }

        /// <summary>
        /// Uses the same paging as the plugin group handler. All rows are loaded ordered by ID and
        /// projected to ID, AdministratorEmail and Serial, and the first row of the requested page
        /// is returned.
        /// </summary>
        public MEC.Configuration.Base.GeneralSettings.GeneralSettingsSync GetGeneralSettingsRule(int pageNumber, int pageSize)
        {
            _log.Info(">> GetGeneralSettingsRule(Page Number [{0}] Page Size [{1}] )", pageNumber, pageSize);

            MEC.Configuration.Base.GeneralSettings.GeneralSettingsSync oRule = new MEC.Configuration.Base.GeneralSettings.GeneralSettingsSync();
            try
            {
                _stDal.Open();

                IRepository<MEC.Configuration.Base.GeneralSettings.GeneralSettingsSync> oDBTable = _stDal.GetRepositoryFor<MEC.Configuration.Base.GeneralSettings.GeneralSettingsSync>();
                
                //workaround: Used to get large amount of data
                List<MEC.Configuration.Base.GeneralSettings.GeneralSettingsSync> oRules = oDBTable.OrderBy(x => x.ID).Select(x => new MEC.Configuration.Base.GeneralSettings.GeneralSettingsSync { ID = x.ID, AdministratorEmail = x.AdministratorEmail, Serial = x.Serial }).ToList();
                // Example: pageNumber 2 with pageSize 1 takes two rows, drops the first and
                // returns the second.
                oRules = oRules.Take(pageNumber * pageSize).ToList();
                // A zero pageNumber, a page beyond the data or an empty page throws here or at
                // oRules[0]. The exception is caught and the new, unpopulated GeneralSettingsSync
                // is returned.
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


            _log.Info("<< GetGeneralSettingsRule(Returning Rule [{0}])", oRule.ID.ToString());
            return oRule;
        }

        /// <summary>
        /// gets the GEneral Settings rule's total
        /// Hint: To be called after initializing the db connection
        /// </summary>
        /// <returns>returns the total number for the rules</returns>
        public int GetNumberOfGeneralSettingsRules()
        {
            _log.Info(">> GetNumberOfGeneralSettingsRules");
            int iTotal = 0;
            try
            {
                _stDal.Open();

                // On failure iTotal stays 0, the same value an empty table gives.
                iTotal = _stDal.GetRepositoryFor<MEC.Configuration.Base.GeneralSettings.GeneralSettingsSync>().Count();

            }
            catch (Exception eTotal)
            {
                _log.Error("Error while retrieving Decompression Engine total. Error Message: {0}", eTotal.Message);
                _log.Error("Full Details: {0}", eTotal.ToString());
            }
            finally
            {
                _stDal.Close();
            }

            _log.Info("General Settings Count [{0}]", iTotal);
            _log.Info("<< GetNumberOfGeneralSettingsRules");
            return iTotal;

        }

        /// <summary>
        /// Not virtual, so subclasses also write through this local path. The lookup lowers both
        /// IDs, so an ID that differs only in letter case still matches.
        /// </summary>
        public bool AddOrUpdateWholeRule(MEC.Configuration.Base.GeneralSettings.GeneralSettingsSync stRule)
        {
            _log.Info(">> AddOrUpdateWholeRule(Rule Name [{0}])", stRule.ID.ToString());
            bool bStatus = true;
            try
            {
                _stDal.Open();

                IRepository<MEC.Configuration.Base.GeneralSettings.GeneralSettingsSync> tblLookup = _stDal.GetRepositoryFor<MEC.Configuration.Base.GeneralSettings.GeneralSettingsSync>();

                MEC.Configuration.Base.GeneralSettings.GeneralSettingsSync stoLookup = tblLookup.FirstOrDefault(x => x.ID.ToLowerInvariant().Equals(stRule.ID.ToLowerInvariant()));

                if (stoLookup == null)
                {
                    // The incoming object is inserted as given, with no merge, so both of its
                    // fields are stored even if one is empty.
                    tblLookup.Insert(stRule);
                }
                else
                {
                    if (stRule.Serial == String.Empty)
                    {
                        stoLookup.AdministratorEmail = stRule.AdministratorEmail;
                    }
                    else if (stRule.AdministratorEmail == String.Empty)
                    {
                        stoLookup.Serial = stRule.Serial;
                    }
                    else
                    {
                        stoLookup.AdministratorEmail = stRule.AdministratorEmail;
                        stoLookup.Serial = stRule.Serial;
                    }


                    tblLookup.Update(stoLookup);
                }
                // Commit runs on both the insert path and the update path.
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

            _log.Info("<< AddOrUpdateWholeRule(Success [{0}])", bStatus.ToString());
            return bStatus;
        }
        #region Members
        /// <summary>
        /// Private static logger for this class. The subclass declares its own.
        /// </summary>
        static private ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.GeneralSettings");
        #endregion

    }
}
