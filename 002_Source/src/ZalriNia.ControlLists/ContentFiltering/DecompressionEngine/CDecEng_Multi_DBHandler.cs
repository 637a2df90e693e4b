/*
 * Turns decompression-engine rule and exclusion changes into entries handed to
 * CMultiNodeHandler.AddEntry. Each override passes its item, a module tag and an action (Add,
 * Update or Delete), and returns whether AddEntry succeeded. Rules are tagged
 * Module.DecompressionEngine and exclusions Module.DecompressionEngine_Exlusion. Single-exclusion
 * overloads wrap the item in a list and call the list overloads, so both paths produce the same
 * kind of entry. The only shared state is a static logger.
 */
using System;
using System.Data.Sql;
using System.Configuration;
using System.Linq;

using ZalriNia.Logger;
using ZalriNia.ControlLists.ContentFiltering.DecompressionEngine.Model;
using MEC.Configuration.Base;
using MEC.Configuration.Base.ContentFilteringRules;

namespace ZalriNia.ControlLists.ContentFiltering.DecompressionEngine
{
    using DecompressionEngine = MEC.Configuration.Base.ContentFilteringRules.DecompressionEngine;

    public class CDecEng_Multi_DBHandler : CDecEng_DBHandler
    {
        #region Private declarations
        /// <summary>
        /// One static logger is shared by every instance; its calls only trace entry, the AddEntry
        /// outcome and exit.
        /// </summary>
        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.DecompressionEngine.MultiDBHandler");
        #endregion
        #region Overrides

        public override bool AddRule(MEC.Configuration.Base.ContentFilteringRules.DecompressionEngine deRule)
        {
            // DisplayName is read before anything else, so a null deRule throws here and no entry
            // is created.
            _log.Info(">> AddRule(RuleName: {0}", deRule.DisplayName);

            // Starts true and is cleared only when AddEntry fails, so the returned value is the
            // AddEntry result.
            bool bRet = true;

            _log.Info("Adding to transfers db...");
            // The whole rule object is passed with the Add action; this method does not change the
            // rule itself.
            if (CMultiNodeHandler.AddEntry(deRule, Module.DecompressionEngine, MultiNodeAction.Add))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                bRet = false;
            }
            _log.Info("<< AddRule({0})", bRet.ToString());
            return bRet;
        }

        public override bool UpdateRule(MEC.Configuration.Base.ContentFilteringRules.DecompressionEngine deRule)
        {
            _log.Info(">> UpdateRule(RuleName: {0}", deRule.DisplayName);

            bool bRet = true;

            _log.Info("Adding to transfers db...");
            // Same module tag as AddRule; only the action differs, even though the log text still
            // says "Adding".
            if (CMultiNodeHandler.AddEntry(deRule, Module.DecompressionEngine, MultiNodeAction.Update))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                bRet = false;
            }
            _log.Info("<< UpdateRule({0})", bRet.ToString());
            return bRet;
        }

        public override bool DeleteRule(MEC.Configuration.Base.ContentFilteringRules.DecompressionEngine deRule)
        {
            _log.Info(">> DeleteRule(RuleName: {0}", deRule.DisplayName);

            bool bRet = true;

            _log.Info("Adding to transfers db...");
            // The removal is recorded as an entry with the Delete action, using the same AddEntry
            // call as Add and Update.
            if (CMultiNodeHandler.AddEntry(deRule, Module.DecompressionEngine, MultiNodeAction.Delete))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                bRet = false;
            }
            _log.Info("<< DeleteRule({0})", bRet.ToString());
            return bRet;
        }

        public override bool AddExclusion(DEExclusion deExclusion)
        {
            // Wrapping the one exclusion in a one-element list sends it through the list
            // overload's logging and single AddEntry call.
            System.Collections.Generic.List<DEExclusion> lstExcl = new System.Collections.Generic.List<DEExclusion>();
            lstExcl.Add(deExclusion);
            return AddExclusion(lstExcl);
        }

        public override bool AddExclusion(System.Collections.Generic.List<DEExclusion> deExclusions)
        {
            _log.Info(">> AddExclusion(Count: {0})", deExclusions.Count);

            bool bRet = true;

            _log.Info("Adding to transfers db...");
            // The whole list goes in one AddEntry call, and an empty list is passed on as-is with
            // Count 0 logged.
            if (CMultiNodeHandler.AddEntry(deExclusions, Module.DecompressionEngine_Exlusion, MultiNodeAction.Add))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                bRet = false;
            }
            _log.Info("<< AddExclusion({0})", bRet.ToString());
            return bRet;
        }

        public override bool DeleteExclusion(DEExclusion deExclusion)
        {
            // Same wrapping as the single AddExclusion, so single and batch deletes produce the
            // same kind of entry.
            System.Collections.Generic.List<DEExclusion> lstExcl = new System.Collections.Generic.List<DEExclusion>();
            lstExcl.Add(deExclusion);
            return DeleteExclusion(lstExcl);
        }

        public override bool DeleteExclusion(System.Collections.Generic.List<DEExclusion> deExclusions)
        {
            _log.Info(">> DeleteExclusion(Count: {0})", deExclusions.Count);

            bool bRet = true;

            _log.Info("Adding to transfers db...");
            // Exclusion deletes use the exclusion module tag with the Delete action, mirroring the
            // list AddExclusion.
            if (CMultiNodeHandler.AddEntry(deExclusions, Module.DecompressionEngine_Exlusion, MultiNodeAction.Delete))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                bRet = false;
            }
            _log.Info("<< DeleteExclusion()");
            return bRet;
        }

        #endregion
    }
}
