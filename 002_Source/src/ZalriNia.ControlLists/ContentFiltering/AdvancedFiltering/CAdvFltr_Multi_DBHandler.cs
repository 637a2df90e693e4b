/*
 * Passes each advanced-filtering rule change and rule-user change to CMultiNodeHandler.AddEntry,
 * labelled with a module and an action, instead of writing the change here. Rule changes use
 * Module.ContentFiltering with Add, Edit or Delete. Rule-user changes use
 * Module.ContentFilteringAdUsers with Add or Delete, since no user update is overridden. Each
 * method returns true exactly when AddEntry returns true, and logs on entry and exit. The only
 * state is the static logger shared by all instances.
 */
using System.Data.SqlServerCe;
using ZalriNia.Logger;
using MEC.Configuration.Base;
using MEC.Configuration.Base.ContentFilteringRules;

namespace ZalriNia.ControlLists.ContentFiltering.AdvancedFiltering
{
    /// <summary>
    /// Overrides the base handler's rule operations so that each change becomes an AddEntry call,
    /// which the log text calls the transfers db. Any base member not overridden keeps its base
    /// behaviour.
    /// </summary>
    public class CAdvFltr_Multi_DBHandler : CAdvFltr_DBHandler
    {
        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.AdvancedFiltering.MultiDBHandler");

        public override bool AddRule(MEC.Configuration.Base.ContentFilteringRules.AdvancedFiltering afRule)
        {
            // A null afRule throws NullReferenceException here, before any entry is added.
            _log.Info(">> AddRule(RuleName: {0}", afRule.DisplayName);

            // Starts as success and is cleared only when AddEntry returns false. An exception from
            // AddEntry is not caught and reaches the caller.
            bool r = true;

            _log.Info("Adding to transfers db...");

            if (CMultiNodeHandler.AddEntry(
                    afRule,
                    Module.ContentFiltering,
                    MultiNodeAction.Add))
            {
                _log.Info("Adding to transfers db...SUCCESS");
            }
            else
            {
                _log.Error("Adding to transfers db...FAILED");

                r = false;
            }

            _log.Info("<< AddRule({0})", r.ToString());

            return (r);
        }

        public override bool UpdateRule(MEC.Configuration.Base.ContentFilteringRules.AdvancedFiltering afRule)
        {
            _log.Info(">> UpdateRule(RuleName: {0}", afRule.DisplayName);

            bool r = true;

            _log.Info("Adding to transfers db...");

            // An update sends the same rule object as an add and differs only in the Edit action.
            if (CMultiNodeHandler.AddEntry(
                    afRule,
                    Module.ContentFiltering,
                    MultiNodeAction.Edit))
            {
                _log.Info("Adding to transfers db...SUCCESS");
            }
            else
            {
                _log.Error("Adding to transfers db...FAILED");

                r = false;
            }

            _log.Info("<< UpdateRule({0})", r.ToString());

            return (r);
        }

        public override bool DeleteRule(MEC.Configuration.Base.ContentFilteringRules.AdvancedFiltering afRule)
        {
            _log.Info(">> DeleteRule(RuleName: {0}", afRule.DisplayName);

            bool r = true;

            _log.Info("Adding to transfers db...");

            // A delete also sends the whole rule object, so AddEntry gets the same data for Add,
            // Edit and Delete and tells them apart only by the action.
            if (CMultiNodeHandler.AddEntry(
                    afRule,
                    Module.ContentFiltering,
                    MultiNodeAction.Delete))
            {
                _log.Info("Adding to transfers db...SUCCESS");
            }
            else
            {
                _log.Error("Adding to transfers db...FAILED");

                r = false;
            }

            _log.Info("<< DeleteRule({0})", r.ToString());

            return (r);
        }

        public override bool AddRuleUser(RuleUsers ruleUser)
        {
            _log.Info(">> AddRuleUser(RuleName: {0}", ruleUser.RuleDisplayName);

            bool r = true;

            _log.Info("Adding to transfers db...");

            // Rule-user links go under their own module, so they become entries separate from the
            // rule they belong to.
            if (CMultiNodeHandler.AddEntry(
                    ruleUser,
                    Module.ContentFilteringAdUsers,
                    MultiNodeAction.Add))
            {
                _log.Info("Adding to transfers db...SUCCESS");
            }
            else
            {
                _log.Error("Adding to transfers db...FAILED");

                r = false;
            }

            _log.Info("<< AddRuleUser({0})", r.ToString());

            return (r);
        }

        public override bool DeleteRuleUser(RuleUsers ruleUser)
        {
            _log.Info(">> DeleteRuleUser(RuleName: {0}", ruleUser.RuleDisplayName);

            bool r = true;

            _log.Info("Adding to transfers db...");

            // Removing a user from a rule uses the Delete action under the same user module as
            // AddRuleUser.
            if (CMultiNodeHandler.AddEntry(
                    ruleUser,
                    Module.ContentFilteringAdUsers,
                    MultiNodeAction.Delete))
            {
                _log.Info("Adding to transfers db...SUCCESS");
            }
            else
            {
                _log.Error("Adding to transfers db...FAILED");

                r = false;
            }

            _log.Info("<< DeleteRuleUser({0})", r.ToString());

            return( r );
        }
    }
}
