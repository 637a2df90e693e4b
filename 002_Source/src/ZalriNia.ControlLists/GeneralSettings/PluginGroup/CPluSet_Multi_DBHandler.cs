/*
 * Redirects UpdateRule of the plugin group handler. Instead of writing the local table, the rule
 * is handed to CMultiNodeHandler.AddEntry under Module.ControlListPluginGroup with
 * MultiNodeAction.Modified. All other members, including the non-virtual UpdateWholeRule, are
 * inherited unchanged from CPluSet_DBHandler and still write locally.
 */
using System.Reflection;
using System.Linq.Expressions;

using ZalriNia.Logger;
using ZalriNia.ControlLists.ContentFiltering;
using MEC.Configuration.Base;
using Module = MEC.Configuration.Base.Module;

namespace ZalriNia.ControlLists.GeneralSettings.PluginGroup
{
    public class CPluSet_Multi_DBHandler : CPluSet_DBHandler
    {
        public CPluSet_Multi_DBHandler()
            : base()
        {

        }


        /// <summary>
        /// Returns exactly what AddEntry reports. The database layer is never touched here, so this
        /// call does not depend on Init.
        /// </summary>
        public override bool UpdateRule(MEC.Configuration.Base.GeneralSettings.PluginGroup stRule)
        {
            _log.Info(">> UpdateRule(RuleName: {0}", stRule.ID.ToString());
            bool bStatus = true;

            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(stRule, Module.ControlListPluginGroup, MultiNodeAction.Modified))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                bStatus = false;
            }

            _log.Info("<< UpdateRule({0})", bStatus.ToString());
            return bStatus;
        }
        #region Members
        static private ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.PluginGroup.MultiDBHandler");
        #endregion
    }
}
