/*
 * Reads and writes the virus scan rules (one per ID) through a data-access layer that Init
 * creates, so Init must run first. UpdateRule looks up the stored row with the same ID: it inserts
 * the given rule when there is none, and otherwise copies only Enabled onto that row, then
 * commits. Both methods open the layer and close it in a finally block. Exceptions are logged:
 * UpdateRule then returns false, and GetVirusScanRules returns an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalriNia.ControlLists.DataAccess;
using ZalriNia.Logger;

namespace ZalriNia.ControlLists.AntiVirus.VirusScan
{
    using VirusScan = MEC.Configuration.Base.AntiVirusRules.VirusScan;

    /// <summary>
    /// The virus scanning settings of each engine (avapicfg.mdb).
    /// </summary>
    public class CVS_DBHandler : IDisposable
    {
        private static readonly ILoggerEx _log = LogManager.GetLogger("ZalriNia.AntiVirus.VirusScan");

        private IAVDataAccessLayer _avDal;

        public bool Init(string dbPath)
        {
            _avDal = new CAVDataAccessLayer();
            return _avDal.Init(dbPath);
        }

        public void Dispose()
        {
            if (_avDal != null)
            {
                _avDal.Dispose();
            }
        }

        public virtual bool UpdateRule(VirusScan vsRule)
        {
            _log.Info(">> UpdateRule({0})", vsRule.ID);

            var success = true;

            try
            {
                _avDal.Open();

                var vsRepository = _avDal.GetRepositoryFor<VirusScan>();
                // With rules 1 and 2 stored, a vsRule with ID 3 is inserted, while a vsRule with
                // ID 2 only changes the Enabled value of row 2.
                var vs = vsRepository.FirstOrDefault(x => x.ID == vsRule.ID);

                if (vs == null)
                {
                    vsRepository.Insert(vsRule);
                }
                else
                {
                    vs.Enabled = vsRule.Enabled;
                    vsRepository.Update(vs);
                }
                // The insert or update is kept only through this commit; an exception before it
                // makes the method return false.
                _avDal.Commit();
            }
            catch (Exception ex)
            {
                _log.Error("Failed to update database. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
                success = false;
            }
            finally
            {
                // The layer is closed whether or not the update threw.
                _avDal.Close();
            }

            _log.Info("<< UpdateRule({0})", success.ToString());
            return success;
        }

        public List<VirusScan> GetVirusScanRules()
        {
            _log.Info(">> GetVirusScanRules()");

            // Starting with an empty list means a failed read returns an empty list rather than
            // null, so the final Count in the log is safe to take.
            var result = new List<VirusScan>();

            try
            {
                _avDal.Open();
                // Every stored rule is returned, in the order the repository enumerates them.
                result = _avDal.GetRepositoryFor<VirusScan>().ToList();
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

            _log.Info("<< GetVirusScanRules(Returning {0} rules)", result.Count);
            return result;
        }
    }
}
