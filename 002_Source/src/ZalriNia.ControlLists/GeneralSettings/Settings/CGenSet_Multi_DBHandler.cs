/*
 * Redirects the three virtual writes of the general settings handler to CMultiNodeHandler.AddEntry
 * under Module.ControlListGeneralSettings instead of the local table. AddRule and UpdateRule both
 * record MultiNodeAction.Modified, and DeleteRule records MultiNodeAction.Deleted. Each override
 * returns AddEntry's result and never opens the database layer. Reads, counts, Init and
 * AddOrUpdateWholeRule are inherited from CGenSet_DBHandler and still use the local table.
 */
using System.Reflection;
using System.Linq.Expressions;

using ZalriNia.Logger;
using ZalriNia.ControlLists.ContentFiltering;
using MEC.Configuration.Base;
using MEC.Configuration.Base.GeneralSettings;
using Module = MEC.Configuration.Base.Module;

namespace ZalriNia.ControlLists.GeneralSettings.Settings
{
    public class CGenSet_Multi_DBHandler : CGenSet_DBHandler
    {

        /// <summary>
        /// An addition is recorded as Modified, the same action UpdateRule passes, so additions and
        /// updates reach AddEntry in the same form.
        /// </summary>
        public override bool AddRule(MEC.Configuration.Base.GeneralSettings.GeneralSettingsSync stRule)
        {
            _log.Info(">> AddRule(RuleName: {0}", stRule.ID.ToString());
            bool bStatus = true;

            _log.Info("Adding general settings rule to transfers db...");
            if (CMultiNodeHandler.AddEntry(stRule, Module.ControlListGeneralSettings, MultiNodeAction.Modified))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                bStatus = false;
            }

            _log.Info("<< AddRule({0})", bStatus.ToString());
            return bStatus;
        }
        public override bool UpdateRule(MEC.Configuration.Base.GeneralSettings.GeneralSettingsSync stRule)
        {
            _log.Info(">> UpdateRule(RuleName: {0}", stRule.ID.ToString());
            bool bStatus = true;

            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(stRule, Module.ControlListGeneralSettings, MultiNodeAction.Modified))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                bStatus = false;
            }

            _log.Info("<< UpdateRule({0})", bStatus.ToString());
            return bStatus;
        }
        
        /// <summary>
        /// This is the only override that passes MultiNodeAction.Deleted; the base DeleteRule
        /// writes nothing at all.
        /// </summary>
        public override bool DeleteRule(MEC.Configuration.Base.GeneralSettings.GeneralSettingsSync stRule)
        {
            _log.Info(">> DeleteRule(RuleName: {0}", stRule.ID.ToString());
            bool bStatus = true;

            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(stRule, Module.ControlListGeneralSettings, MultiNodeAction.Deleted))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                bStatus = false;
            }

            _log.Info("<< DeleteRule({0})", bStatus.ToString());
            return bStatus;
        }

        public CGenSet_Multi_DBHandler()
            : base()
        {
        }
        #region Members
        /// <summary>
        /// Separate static logger, needed because the base class's _log is private and not visible
        /// here.
        /// </summary>
        static private ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.GeneralSettings.MultiDBHandler");
        #endregion

    }
}
