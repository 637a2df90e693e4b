/*
 * Overrides UpdateRule so that a trojan rule change is not written to the local database. Instead
 * it is recorded as an Update entry of the Trojan module through CMultiNodeHandler.AddEntry, and
 * the result of that call decides the return value. GetTrojanRule still reads the local database
 * through the base class.
 */
using MEC.Configuration.Base;
using ZalriNia.Logger;

namespace ZalriNia.ControlLists.AdvancedEmailSecurity.Trojan
{
    using Trojan = MEC.Configuration.Base.AdvancedEmailSecurityRules.Trojan;

    /// <summary>
    /// The trojan scanner settings of a multi-node setup: a change is recorded for the master.
    /// </summary>
    public class CTR_Multi_DBHandler : CTR_DBHandler
    {
        private static readonly ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.AdvancedEmailSecurity.Trojan.MultiDBHandler");

        public override bool UpdateRule(Trojan trRule)
        {
            _log.Info(">> UpdateRule()");

            bool success = true;

            _log.Info("Adding to transfers db...");
            // No local write happens here, so the local table keeps its old value until it is
            // changed by other means.
            if (CMultiNodeHandler.AddEntry(trRule, Module.Trojan, MultiNodeAction.Update))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                success = false;
            }

            _log.Info("<< UpdateRule({0})", success.ToString());
            return success;
        }
    }
}
