/*
 * Overrides the attachment-filtering persistence operations so that none of them acts on the rule
 * directly. Each one instead records a single entry through CMultiNodeHandler.AddEntry, tagged
 * with a Module value and a MultiNodeAction. Rules, attachments and rule users each use their own
 * Module value. The action says whether the entry is an add, an update or a delete. All seven
 * overrides share one shape: log the call, make one AddEntry call, log the outcome and return
 * AddEntry's result unchanged.
 */
using System.Data.SqlClient;

using ZalriNia.Logger;

using MEC.Configuration.Base;
using MEC.Configuration.Base.ContentFilteringRules;



namespace ZalriNia.ControlLists.ContentFiltering.AttachmentFiltering
{
    public class CAttachFltr_Mulit_DBHandler : CAttachFltr_DBHandler
    {
        /// <summary>
        /// The new modifier hides the base class's _log, so these overrides write under their own
        /// logger name while base-class code keeps using its own field.
        /// </summary>
        private new static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.AttachmentFiltering.MultiDBHandler");

        
        #region ########### ATTACHMENT FILTERING RULES ###########

        /// <summary>
        /// Returns false only when AddEntry reports failure. An exception from AddEntry is not
        /// caught here and reaches the caller. A null afRule throws at DisplayName before any entry
        /// is recorded.
        /// </summary>
        public override bool AddRule(MEC.Configuration.Base.ContentFilteringRules.AttachmentFiltering afRule)
        {
            _log.Info(">> AddRule(RuleName: {0}", afRule.DisplayName);
            // success starts true and is cleared only in the failure branch, so it always mirrors
            // AddEntry's return value.
            bool success = true;
            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(afRule, Module.AttachmentFiltering, MultiNodeAction.Add))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                success = false;                
            }
            _log.Info("<< AddRule({0})", success.ToString());
            return success;
        }

        /// <summary>
        /// Uses the same Module as AddRule, so an update entry differs from an add only by
        /// MultiNodeAction.Update.
        /// </summary>
        public override bool UpdateRule(MEC.Configuration.Base.ContentFilteringRules.AttachmentFiltering afRule)
        {
            _log.Info(">> UpdateRule(RuleName: {0}", afRule.DisplayName);
            bool success = true;
            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(afRule, Module.AttachmentFiltering, MultiNodeAction.Update))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                success = false;                
            }
            _log.Info("<< UpdateRule({0})", success.ToString());
            return success;
        }

        /// <summary>
        /// The whole rule object is passed for a delete, not just its ID.
        /// </summary>
        public override bool DeleteRule(MEC.Configuration.Base.ContentFilteringRules.AttachmentFiltering afRule)
        {
            _log.Info(">> DeleteRule(RuleName: {0}", afRule.DisplayName);
            bool success = true;
            _log.Info("Adding to transfers db...");
            // The log text still says "Adding" because a delete is recorded as a new entry, just
            // like an add.
            if (CMultiNodeHandler.AddEntry(afRule, Module.AttachmentFiltering, MultiNodeAction.Delete))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                success = false;                
            }
            _log.Info("<< DeleteRule({0})", success.ToString());
            return success;
        }
        #endregion

        #region ########### ATTACHMENT FILTERING ATTACHMENT ###########
        
        /// <summary>
        /// Attachments are recorded under Module.AttachmentFilteringAttachment. This class
        /// overrides no attachment update, so it records attachment changes only as adds or
        /// deletes.
        /// </summary>
        public override bool AddAttachment(AFAttachment attachment)
        {
            // The log shows the owning rule's display name, taken from the attachment, rather than
            // the attachment itself.
            _log.Info(">> AddAttachment(RuleName: {0}", attachment.RuleDisplayName);
            bool success = true;
            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(attachment, Module.AttachmentFilteringAttachment, MultiNodeAction.Add))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                success = false;                
            }
            _log.Info("<< AddAttachment({0})", success.ToString());
            return success;
        }

        public override bool DeleteAttachment(AFAttachment attachment)
        {
            _log.Info(">> DeleteAttachment(RuleName: {0}", attachment.RuleDisplayName);
            bool success = true;
            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(attachment, Module.AttachmentFilteringAttachment, MultiNodeAction.Delete))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                success = false;                
            }
            _log.Info("<< DeleteAttachment({0})", success.ToString());
            return success;            
        }
        #endregion

        #region ########### ATTACHMENT FILTERING RULE USERS ###########

        /// <summary>
        /// Rule users are recorded under Module.AttachmentFilteringRuleUser with add and delete
        /// actions only. A null ruleUser throws at RuleDisplayName before AddEntry is reached.
        /// </summary>
        public override bool AddRuleUser(RuleUsers ruleUser)
        {
            _log.Info(">> AddRuleUser(RuleName: {0}", ruleUser.RuleDisplayName);
            bool success = true;
            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(ruleUser, Module.AttachmentFilteringRuleUser, MultiNodeAction.Add))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                success = false;                
            }
            _log.Info("<< AddRuleUser({0})", success.ToString());
            return success;
        }

        /// <summary>
        /// Mirrors AddRuleUser but with MultiNodeAction.Delete, and returns false when AddEntry
        /// fails.
        /// </summary>
        public override bool DeleteRuleUser(RuleUsers ruleUser)
        {
            _log.Info(">> DeleteRuleUser(RuleName: {0}", ruleUser.RuleDisplayName);
            bool success = true;
            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(ruleUser, Module.AttachmentFilteringRuleUser, MultiNodeAction.Delete))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                success = false;                
            }
            _log.Info("<< DeleteRuleUser({0})", success.ToString());
            return success;            
        }
        #endregion
    }
}
