/*
 * Replaces the two local writes with entries in a transfers database through
 * CMultiNodeHandler.AddEntry, tagged with a module and the Update action. Reads are still
 * inherited from the local handler, so Init must still run before use.
 */
using System.Collections.Generic;
using ZalriNia.ControlLists.DataAccess;
using ZalriNia.Logger;
using MEC.Configuration.Base;
using MEC.Configuration.Base.AntiVirusRules;

namespace ZalriNia.ControlLists.AntiVirus.VirusScanList
{
    public class CVSL_Multi_DBHandler : CVSL_DBHandler
    {
        /// <summary>
        /// Separate logger name, so multi-node entries can be told apart from local ones in the
        /// log.
        /// </summary>
        private static readonly ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.AntiVirus.MultiDBHandler");

        #region Virus Scan List

        public override bool UpdateRule(MEC.Configuration.Base.AntiVirusRules.VirusScanList avRule)
        {
            _log.Info(">> UpdateRule()");

            bool success = true;

            _log.Info("Adding to transfers db...");
            // Records the whole rule object under AVVirusScanList; success mirrors AddEntry's
            // boolean, and nothing is written to the local table here.
            if (CMultiNodeHandler.AddEntry(avRule, Module.AVVirusScanList, MultiNodeAction.Update))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                success = false;
            }

            _log.Info("<< UpdateRule({0})", success.ToString());
            return success;
        }

        public override bool UpdatePriority(Priority priority)
        {
            _log.Info(">> UpdatePriority()");

            bool success = true;

            _log.Info("Adding to transfers db...");
            // Records the full priority list as currently stored locally, read through the base
            // class, instead of the single entry passed in. That read opens and closes the data
            // layer and yields an empty list if it fails.
            if (CMultiNodeHandler.AddEntry(GetVirusScanListPriorityRules(), Module.AVVirusScanListPriority, MultiNodeAction.Update))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                success = false;
            }
            _log.Info("<< UpdatePriority({0})", success.ToString());
            return success;
        }
        #endregion
    }
}
