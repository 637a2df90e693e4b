/*
 * Sends local domain writes to CMultiNodeHandler.AddEntry instead of the database, tagged with
 * Module.LocalDomain and an action. Reads, Init and Dispose come unchanged from CLclDom_DBHandler.
 * No session is opened for writes here, so success means only that AddEntry returned true.
 */
using System;
using System.Collections.Generic;

using MEC.Configuration.Base;
using ZalriNia.Logger;

namespace ZalriNia.ControlLists.LocalDomain
{
    public class CLclDom_Multi_DBHandler : CLclDom_DBHandler
    {
        /// <summary>
        /// A separate logger name keeps these entries apart from the base class's log, which still
        /// records the constructor banner and the reads.
        /// </summary>
        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.LocalDomain.MultiDBHandler");

        #region Overrides


        public override bool AddOrUpdate(MELocalDomain lclDom)
        {
            var oLst = new List<MELocalDomain> { lclDom };
            return AddOrUpdate(oLst);
        }

        public override bool AddOrUpdate(List<MELocalDomain> lclDoms)
        {
            _log.Info(">> AddOrUpdate (List Size [{0}])", lclDoms.Count);
            bool bRes = true;

            _log.Info("Adding to transfers db...");
            // The whole list goes over as one entry with ADD_OR_UPDATE. A false result is logged
            // and returned as false, with no retry.
            if (CMultiNodeHandler.AddEntry(lclDoms, Module.LocalDomain, MultiNodeAction.ADD_OR_UPDATE))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                bRes = false;
            }

            _log.Info("<< AddOrUpdate (Success: [{0}])", bRes);
            return bRes;
        }

        public override bool Delete(MELocalDomain lclDom)
        {
            var oLst = new List<MELocalDomain> { lclDom };
            return Delete(oLst);
        }

        public override bool Delete(List<MELocalDomain> lclDoms)
        {
            _log.Info(">> Delete(List Size [{0}]", lclDoms.Count);

            bool bRes = true;
            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(lclDoms, Module.LocalDomain, MultiNodeAction.DELETE))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                bRes = false;
            }

            _log.Info("<< Delete (Success: [{0}])", bRes);
            return bRes;
        }

        #endregion

    }
}
