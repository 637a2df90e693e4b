/*
 * Sends access-control rule additions and deletions to CMultiNodeHandler.AddEntry under
 * Module.AccessControl, instead of using the base handler's storage.
 */
using System;
using System.Collections.Generic;
using ZalriNia.Logger;
using MEC.Configuration.Base;

namespace ZalriNia.ControlLists.GeneralSettings.AccessControl
{
    public class CAccSet_Multi_DBHandler : CAccSet_DBHandler
    {
        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.GeneralSettings.MultiDBHandler");

        #region IAccSet_DBHandler Members

        /// <summary>
        /// Hands the whole user list to AddEntry with the Add action and never calls the base
        /// method. It returns false only when AddEntry reports failure.
        /// </summary>
        public override bool AddOrUpdateRule(List<MEC.Configuration.Base.User> stUsers)
        {
            _log.Info(">> AddOrUpdateRule(Rule count: {0}", stUsers.Count);

            var bRetVal = true;

            _log.Info("Adding access control rule to transfers db...");

            if (CMultiNodeHandler.AddEntry(stUsers, Module.AccessControl, MultiNodeAction.Add))
            {
                _log.Info("Adding to transfers db...SUCCESS");
            }
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                bRetVal = false;
            }

            _log.Info("<< AddRule({0})", bRetVal.ToString());

            return bRetVal;
        }

        /// <summary>
        /// Follows the same path as AddOrUpdateRule but uses the Delete action. This queues a
        /// delete entry instead of removing anything directly.
        /// </summary>
        public override bool DeleteRule(IList<MEC.Configuration.Base.User> stUsers)
        {
            _log.Info(">> DeleteRule(Rule cpunt: {0}", stUsers.Count);

            var bRetVal = true;

            _log.Info("Adding to transfers db...");

            if (CMultiNodeHandler.AddEntry(stUsers, Module.AccessControl, MultiNodeAction.Delete))
            {
                _log.Info("Adding to transfers db...SUCCESS");
            }
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                bRetVal = false;
            }
            _log.Info("<< DeleteRule({0})", bRetVal.ToString());

            return bRetVal;
        }

        #endregion
    }
}
