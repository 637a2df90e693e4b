/*
 * Turns each content-check change into a queued entry instead of writing rule tables directly:
 * every override passes its object to CMultiNodeHandler.AddEntry with a Module tag for the kind of
 * data and a MultiNodeAction of Add, Edit or Delete. Rules use Module.ContentCheck, while
 * attachments, bodies, subjects and rule users each use their own list module. Each method logs
 * entry with a rule display name, logs success at Info or failure at Error, logs the exit value,
 * and returns true only if AddEntry returned true. The only shared state is the static logger, and
 * the methods do not call one another.
 */
using MEC.Configuration.Base;
using MEC.Configuration.Base.ContentFilteringRules;
using ZalriNia.Logger;

namespace ZalriNia.ControlLists.ContentFiltering.ContentChecking
{
    /// <summary>
    /// Keeps no instance fields, so each result depends only on the argument passed in and on what
    /// AddEntry returns.
    /// </summary>
    public class CContCheck_Multi_DBHandler : CContCheck_DBHandler
    {
        /// <summary>
        /// Static, so every instance writes under the one logger name given here.
        /// </summary>
        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.ContentChecking.MultiDBHandler");

        /// <summary>
        /// Queues a new rule with MultiNodeAction.Add. A null contCheck throws at the first log
        /// call, because DisplayName is read there, before anything is queued.
        /// </summary>
        public override bool AddRule(MEC.Configuration.Base.ContentFilteringRules.ContentChecking contCheck)
        {
            _log.Info(">> AddRule(RuleName: {0}", contCheck.DisplayName);

            // Starts true and is cleared only in the failure branch, so the return value equals
            // AddEntry's result: AddEntry true gives true, AddEntry false gives false.
            bool retVal = true;

            _log.Info("Adding to transfers db...");
            // The whole ContentCheck object goes to AddEntry together with its module and action;
            // this method does no other writing.
            if (CMultiNodeHandler.AddEntry(contCheck,
                                            Module.ContentCheck,
                                            MultiNodeAction.Add))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                // Failure is logged at Error level so it stands out from the Info trail; this
                // method raises nothing itself, and the caller only sees false.
                _log.Error("Adding to transfers db...FAILED");
                retVal = false;
            }

            // The exit line pairs with the entry line so one call can be traced through the log.
            _log.Info("<< AddRule({0})", retVal.ToString());
            return retVal;
        }

        /// <summary>
        /// Same flow as AddRule, but the entry is tagged MultiNodeAction.Edit, so it is queued as a
        /// change to a rule rather than as an addition.
        /// </summary>
        public override bool UpdateRule(MEC.Configuration.Base.ContentFilteringRules.ContentChecking contCheck)
        {
            _log.Info(">> UpdateRule(RuleName: {0}", contCheck.DisplayName);

            bool retVal = true;

            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(contCheck, 
                                            Module.ContentCheck,  
                                            MultiNodeAction.Edit))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                retVal = false;
            }

            _log.Info("<< UpdateRule({0})", retVal.ToString());
            return retVal;
        }

        /// <summary>
        /// Queues removal of a rule with MultiNodeAction.Delete; the full object is passed rather
        /// than just an identifier.
        /// </summary>
        public override bool DeleteRule(MEC.Configuration.Base.ContentFilteringRules.ContentChecking contCheck)
        {
            _log.Info(">> DeleteRule(RuleName: {0}", contCheck.DisplayName);

            bool retVal = true;

            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(contCheck,
                                            Module.ContentCheck,
                                            MultiNodeAction.Delete))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                retVal = false;
            }

            _log.Info("<< DeleteRule({0})", retVal.ToString());
            return retVal;
        }

        /// <summary>
        /// Queues an attachment entry under Module.ContentCheck_Attachment_List with Add; the log
        /// names the owning rule through RuleDisplayName, not the attachment itself.
        /// </summary>
        public override bool AddAttachment(CCAttachment attachment)
        {
            _log.Info(">> AddAttachment(RuleName: {0}", attachment.RuleDisplayName);

            bool retVal = true;

            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(attachment,
                                            Module.ContentCheck_Attachment_List,
                                            MultiNodeAction.Add))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                retVal = false;
            }

            _log.Info("<< AddAttachment({0})", retVal.ToString());
            return retVal;
        }

        /// <summary>
        /// Counterpart of AddAttachment with MultiNodeAction.Delete under the same attachment
        /// module, so both kinds of change to that list share one tag.
        /// </summary>
        public override bool DeleteAttachment(CCAttachment attachment)
        {
            _log.Info(">> DeleteAttachment(RuleName: {0}", attachment.RuleDisplayName);

            bool retVal = true;

            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(attachment,
                                            Module.ContentCheck_Attachment_List,
                                            MultiNodeAction.Delete))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                retVal = false;
            }

            _log.Info("<< DeleteAttachment({0})", retVal.ToString());
            return retVal;
        }

        /// <summary>
        /// Queues a body entry under Module.ContentCheck_Body_List with Add; success and failure
        /// handling match AddRule.
        /// </summary>
        public override bool AddBody(CCBody body)
        {
            _log.Info(">> AddBody(RuleName: {0}", body.RuleDisplayName);

            bool retVal = true;

            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(body,
                                            Module.ContentCheck_Body_List,
                                            MultiNodeAction.Add))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                retVal = false;
            }

            _log.Info("<< AddBody({0})", retVal.ToString());
            return retVal;
        }

        /// <summary>
        /// Queues removal of a body entry with Delete under the body module.
        /// </summary>
        public override bool DeleteBody(CCBody body)
        {
            _log.Info(">> DeleteBody(RuleName: {0}", body.RuleDisplayName);

            bool retVal = true;

            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(body,
                                            Module.ContentCheck_Body_List,
                                            MultiNodeAction.Delete))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                retVal = false;
            }

            _log.Info("<< DeleteBody({0})", retVal.ToString());
            return retVal;
        }

        /// <summary>
        /// Queues a subject entry under Module.ContentCheck_Subject_List with Add.
        /// </summary>
        public override bool AddSubject(CCSubject subject)
        {
            _log.Info(">> AddSubject(RuleName: {0}", subject.RuleDisplayName);

            bool retVal = true;

            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(subject,
                                            Module.ContentCheck_Subject_List,
                                            MultiNodeAction.Add))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                retVal = false;
            }

            _log.Info("<< AddSubject({0})", retVal.ToString());
            return retVal;
        }

        /// <summary>
        /// Queues a subject entry with Delete under the same subject module as AddSubject.
        /// </summary>
        public override bool DeleteSubject(CCSubject subject)
        {
            _log.Info(">> DeleteSubject(RuleName: {0}", subject.RuleDisplayName);

            bool retVal = true;

            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(subject, 
                                            Module.ContentCheck_Subject_List, 
                                            MultiNodeAction.Delete))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                retVal = false;
            }

            _log.Info("<< DeleteSubject({0})", retVal.ToString());
            return retVal;
        }

        /// <summary>
        /// Queues a rule-user link under Module.ContentCheck_RuleUsers with Add; a null ruleUser
        /// throws when its RuleDisplayName is logged.
        /// </summary>
        public override bool AddRuleUser(RuleUsers ruleUser)
        {
            _log.Info(">> AddRuleUser(RuleName: {0}", ruleUser.RuleDisplayName);

            bool retVal = true;

            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(ruleUser, 
                                            Module.ContentCheck_RuleUsers, 
                                            MultiNodeAction.Add))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                retVal = false;
            }

            _log.Info("<< AddRuleUser({0})", retVal.ToString());
            return retVal;
        }

        /// <summary>
        /// Queues removal of a rule-user link with Delete under the rule-users module.
        /// </summary>
        public override bool DeleteRuleUser(RuleUsers ruleUser)
        {
            _log.Info(">> DeleteRuleUser(RuleName: {0}", ruleUser.RuleDisplayName);

            bool retVal = true;

            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(ruleUser,
                                            Module.ContentCheck_RuleUsers,
                                            MultiNodeAction.Delete))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                retVal = false;
            }

            _log.Info("<< DeleteRuleUser({0})", retVal.ToString());
            return retVal;
        }
    }
}
