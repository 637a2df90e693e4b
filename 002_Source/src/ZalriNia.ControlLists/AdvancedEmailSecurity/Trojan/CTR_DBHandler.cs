/*
 * Reads and writes the single trojan rule through a data-access layer that Init creates for the
 * given database path, so Init must run first. UpdateRule and GetTrojanRule each open the layer,
 * do their work and close it in a finally block. UpdateRule inserts the given rule when the table
 * is empty; otherwise it copies only Enabled onto the first stored row and commits. Exceptions are
 * logged: UpdateRule then returns false, and GetTrojanRule returns null.
 */
using System;
using System.Linq;
using ZalriNia.ControlLists.DataAccess;
using ZalriNia.Logger;

namespace ZalriNia.ControlLists.AdvancedEmailSecurity.Trojan
{
    using Trojan = MEC.Configuration.Base.AdvancedEmailSecurityRules.Trojan;

    /// <summary>
    /// The trojan and executable scanner settings (avapicfg.mdb).
    /// </summary>
    public class CTR_DBHandler : IDisposable
    {
        private static readonly ILoggerEx _log = LogManager.GetLogger("ZalriNia.AdvancedEmailSecurity.Trojan");

        /// <summary>
        /// This stays null until Init runs, which is why Dispose checks it first.
        /// </summary>
        private IAESDataAccessLayer _aesDal;

        public bool Init(string dbPath)
        {
            _aesDal = new CAVDataAccessLayer();
            return _aesDal.Init(dbPath);
        }

        public void Dispose()
        {
            if (_aesDal != null)
            {
                _aesDal.Dispose();
            }
        }

        public virtual bool UpdateRule(Trojan trRule)
        {
            _log.Info(">> UpdateRule()");

            var success = true;

            try
            {
                _aesDal.Open();

                var trRepository = _aesDal.GetRepositoryFor<Trojan>();
                // Only the first row is considered, and the incoming rule's ID is not compared.
                var tr = trRepository.FirstOrDefault();

                if (tr == null)
                {
                    trRepository.Insert(trRule);
                }
                else
                {
                    // When a row already exists, Enabled is the only field taken from trRule.
                    tr.Enabled = trRule.Enabled;
                    trRepository.Update(tr);
                }
                // Commit comes after the insert or update; an exception before this point leaves
                // success false.
                _aesDal.Commit();
            }
            catch (Exception ex)
            {
                _log.Error("Failed to update database. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
                success = false;
            }
            finally
            {
                // Close runs after success and after failure alike, so each call leaves the layer
                // closed.
                _aesDal.Close();
            }

            _log.Info("<< UpdateRule({0})", success.ToString());
            return success;
        }

        public Trojan GetTrojanRule()
        {
            _log.Info(">> GetTrojanRule()");

            Trojan result = null;

            try
            {
                _aesDal.Open();
                // This is null when the table has no row, and it also stays null when an exception
                // is caught.
                result = _aesDal.GetRepositoryFor<Trojan>().FirstOrDefault();
            }
            catch (Exception ex)
            {
                _log.Error("Failed to search for rules. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex);
            }
            finally
            {
                _aesDal.Close();
            }

            _log.Info("<< GetTrojanRule()");
            return result;
        }
    }
}
