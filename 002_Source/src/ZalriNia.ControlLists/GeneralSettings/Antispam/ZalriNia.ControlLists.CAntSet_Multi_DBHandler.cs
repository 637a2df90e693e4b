/*
 * The overridden UpdateRule does not touch the local database. Instead it passes the rule to
 * CMultiNodeHandler.AddEntry as an Update for the ControlLists_Antispam module and returns whether
 * that call succeeded. UpdateWholeRule and the read methods still run the base database code.
 */
using MEC.Configuration.Base;

namespace ZalriNia.ControlLists.GeneralSettings.Antispam
{
    public class CAntSet_Multi_DBHandler : CAntSet_DBHandler
    {
        private static Logger.ILoggerEx _log = Logger.LogManager.GetLogger("ZalriNia.ControlLists.Antispam.MultiDBHandler");

        public override bool UpdateRule(MEC.Configuration.Base.GeneralSettings.Antispam stRule)
        {
            _log.Info(">> UpdateRule(RuleName: {0}", stRule.ID.ToString());
            
            bool retValue = true;

            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(stRule, Module.ControlLists_Antispam, MultiNodeAction.Update))
            {
                _log.Info("Adding to transfers db...SUCCESS");
            }
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                retValue = false;
            }

            _log.Info("<< UpdateRule({0})", retValue.ToString());
            return retValue;
        }
    }
}
