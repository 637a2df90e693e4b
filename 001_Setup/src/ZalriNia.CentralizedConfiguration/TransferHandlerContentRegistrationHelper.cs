/*
 * Builds the table that maps each Module value to a MultiNodeTransferHandler for one kind of
 * configuration data. SetupHandlers checks its argument and then calls one Register method per
 * module; each of these writes a single dictionary entry. Every handler gets seven constructor
 * arguments. The first is a lambda that stores a value on a contract object. The next six are
 * lambdas that pass a contract to master and slave methods on a configuration object, in the order
 * add, delete, update, or null where a module has no such call.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using MEC.Configuration.Base;
using MEC.Configuration.Base.AdvancedEmailSecurityRules;
using MEC.Configuration.Base.AntiVirusRules;
using MEC.Configuration.Base.ContentFilteringRules;

namespace ZalriNia.CentralizedConfiguration
{
    /// <summary>
    /// Content registration helper for transfer handlers
    /// </summary>
    static class TransferHandlerContentRegistrationHelper
    {
        /// <summary>
        /// Populates the given dictionary with transfer handlers
        /// </summary>
        internal static void SetupHandlers(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            // The null check runs before any Register call, so a null dictionary fails at once
            // instead of with a NullReferenceException inside the first helper.
            if (transferHandlers == null)
            {
                // The parameter name is passed as a literal string, so renaming the parameter also
                // means editing this text by hand.
                throw new ArgumentNullException("transferHandlers");
            }

            // The eighteen Register calls each write a different Module key, so their order does
            // not change the final contents. Because they use the indexer, an existing entry for
            // one of these keys is replaced rather than raising a duplicate-key error. Entries for
            // modules not named here are left alone.
            RegisterKeywordFiltering(transferHandlers);
            RegisterKeywordFilteringAttachment(transferHandlers);
            RegisterKeywordFilteringBody(transferHandlers);
            RegisterKeywordFilteringSubject(transferHandlers);
            RegisterKeywordFilteringUser(transferHandlers);
            // The advanced content filtering pair follows the same pattern as the keyword group:
            // the rule handler has all six configuration lambdas, while the user handler has only
            // add and delete.
            RegisterAdvancedContentFiltering(transferHandlers);
            RegisterAdvancedContentFilteringUser(transferHandlers);
            // Attachment filtering registers three handlers under three keys. The rule handler,
            // stored under AttachmentFilteringRule, not AttachmentFiltering, has add, delete and
            // update lambdas; the attachment and user handlers have only add and delete.
            RegisterAttachmentFiltering(transferHandlers);
            RegisterAttachmentFilteringAttachment(transferHandlers);
            RegisterAttachmentFilteringUser(transferHandlers);
            // The decompression engine rule handler has all six configuration lambdas, and its
            // exclusion handler has only add and delete.
            RegisterDecompressionEngine(transferHandlers);
            RegisterDecompressionEngineExclusion(transferHandlers);
            // The three virus scan handlers, and the trojan and email exploit handlers after them,
            // supply only the two update lambdas.
            RegisterVirusScanList(transferHandlers);
            RegisterVirusScan(transferHandlers);
            RegisterVirusScanListPriority(transferHandlers);
            RegisterTrojan(transferHandlers);
            RegisterEmailExploit(transferHandlers);
            // EmailExploitList is the only module whose handler supplies the add pair alone.
            RegisterEmailExploitList(transferHandlers);
        }

        /// <summary>
        /// The value type is a List of EmailExploitListItem, so the first lambda places the whole
        /// list on EELContract.EmailExploitList. Only the second and third arguments are set, to
        /// calls of AddToMasterEmailExploitList and AddToSlaveEmailExploitList. The delete and
        /// update positions are null.
        /// </summary>
        private static void RegisterEmailExploitList(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.EmailExploitList] =
                new MultiNodeTransferHandler<List<EmailExploitListItem>, EELContract>(
                    (contract, emailExploitList) => contract.EmailExploitList = emailExploitList,
                    (configuration, contract) => configuration.AddToMasterEmailExploitList(contract),
                    (configuration, contract) => configuration.AddToSlaveEmailExploitList(contract),
                    null,
                    null,
                    null,
                    null
                    );
        }

        /// <summary>
        /// Unlike the list handler for the same area, this one is built from update lambdas only.
        /// The whole EmailExploitConfiguration is placed on EEContract.EmailExploit, and only the
        /// last two arguments, UpdateToMasterEmailExploit and UpdateToSlaveEmailExploit, are
        /// non-null.
        /// </summary>
        private static void RegisterEmailExploit(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.EmailExploit] =
                new MultiNodeTransferHandler<EmailExploitConfiguration, EEContract>(
                    (contract, emailExploit) => contract.EmailExploit = emailExploit,
                    null,
                    null,
                    null,
                    null,
                    (configuration, contract) => configuration.UpdateToMasterEmailExploit(contract),
                    (configuration, contract) => configuration.UpdateToSlaveEmailExploit(contract)
                    );
        }

        /// <summary>
        /// Same update-only shape as the email exploit handler. The Trojan value goes onto
        /// TRContract.Trojan, and the four add and delete positions are null.
        /// </summary>
        private static void RegisterTrojan(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.Trojan] =
                new MultiNodeTransferHandler<Trojan, TRContract>(
                    (contract, trojan) => contract.Trojan = trojan,
                    null,
                    null,
                    null,
                    null,
                    (configuration, contract) => configuration.UpdateToMasterTrojan(contract),
                    (configuration, contract) => configuration.UpdateToSlaveTrojan(contract)
                    );
        }

        /// <summary>
        /// The value is a List of Priority, assigned whole to VSLPriorityContract.PriorityList.
        /// Only the update pair is supplied, so this module has no add or delete lambdas.
        /// </summary>
        private static void RegisterVirusScanListPriority(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.VirusScanListPriority] =
                new MultiNodeTransferHandler<List<Priority>, VSLPriorityContract>(
                    (contract, list) => contract.PriorityList = list,
                    null,
                    null,
                    null,
                    null,
                    (configuration, contract) => configuration.UpdateToMasterVirusScanListPriority(contract),
                    (configuration, contract) => configuration.UpdateToSlaveVirusScanListPriority(contract)
                    );
        }

        /// <summary>
        /// The VirusScan value is placed on VSContract.VirusScan, and only the master and slave
        /// update lambdas are given.
        /// </summary>
        private static void RegisterVirusScan(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.VirusScan] =
                new MultiNodeTransferHandler<VirusScan, VSContract>(
                    (contract, vs) => contract.VirusScan = vs,
                    null,
                    null,
                    null,
                    null,
                    (configuration, contract) => configuration.UpdateToMasterVirusScan(contract),
                    (configuration, contract) => configuration.UpdateToSlaveVirusScan(contract)
                    );
        }

        /// <summary>
        /// The VirusScanList value goes onto VSLContract.VirusScanList. Like the other virus scan
        /// handlers, it supplies only the update pair.
        /// </summary>
        private static void RegisterVirusScanList(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.VirusScanList] =
                new MultiNodeTransferHandler<VirusScanList, VSLContract>(
                    (contract, vsl) => contract.VirusScanList = vsl,
                    null,
                    null,
                    null,
                    null,
                    (configuration, contract) => configuration.UpdateToMasterVirusScanList(contract),
                    (configuration, contract) => configuration.UpdateToSlaveVirusScanList(contract)
                    );
        }

        /// <summary>
        /// RuleUsers is also the value type of the attachment filtering and keyword filtering user
        /// handlers. Each of these three pairs RuleUsers with its own contract type,
        /// ACFUserContract here, and calls its own AdvancedFilteringUser methods. Only add and
        /// delete lambdas are given.
        /// </summary>
        private static void RegisterAdvancedContentFilteringUser(
            IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.AdvancedContentFilteringUser] =
                new MultiNodeTransferHandler<RuleUsers, ACFUserContract>(
                    (contract, list) => contract.User = list,
                    (configuration, contract) => configuration.AddToMasterAdvancedFilteringUser(contract),
                    (configuration, contract) => configuration.AddToSlaveAdvancedFilteringUser(contract),
                    (configuration, contract) => configuration.DeleteFromMasterAdvancedFilteringUser(contract),
                    (configuration, contract) => configuration.DeleteFromSlaveAdvancedFilteringUser(contract),
                    null,
                    null);
        }

        /// <summary>
        /// One of the four handlers that supply all six configuration lambdas. The
        /// AdvancedFiltering value is stored on ACFContract.AdvancedRule, and each lambda forwards
        /// that contract to the matching master or slave AdvancedFilteringRule method.
        /// </summary>
        private static void RegisterAdvancedContentFiltering(
            IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.AdvancedContentFiltering] =
                new MultiNodeTransferHandler<AdvancedFiltering, ACFContract>(
                    (contract, list) => contract.AdvancedRule = list,
                    (configuration, contract) => configuration.AddToMasterAdvancedFilteringRule(contract),
                    (configuration, contract) => configuration.AddToSlaveAdvancedFilteringRule(contract),
                    (configuration, contract) => configuration.DeleteFromMasterAdvancedFilteringRule(contract),
                    (configuration, contract) => configuration.DeleteFromSlaveAdvancedFilteringRule(contract),
                    (configuration, contract) => configuration.UpdateToMasterAdvancedFilteringRule(contract),
                    (configuration, contract) => configuration.UpdateToSlaveAdvancedFilteringRule(contract));
        }

        /// <summary>
        /// The DEExclusion value is stored on DEExclusionContract.Exclusion. The add and delete
        /// pairs call the DecompressionEngineExclusion methods, and the update positions are null.
        /// </summary>
        private static void RegisterDecompressionEngineExclusion(
            IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.DecompressionEngineExclusion] =
                new MultiNodeTransferHandler<DEExclusion, DEExclusionContract>(
                    (contract, list) => contract.Exclusion = list,
                    (configuration, contract) => configuration.AddToMasterDecompressionEngineExclusion(contract),
                    (configuration, contract) => configuration.AddToSlaveDecompressionEngineExclusion(contract),
                    (configuration, contract) => configuration.DeleteFromMasterDecompressionEngineExclusion(contract),
                    (configuration, contract) => configuration.DeleteFromSlaveDecompressionEngineExclusion(contract),
                    null,
                    null);
        }

        /// <summary>
        /// Full handler: the DecompressionEngine value goes onto DEContract.DecompressionRule, and
        /// the add, delete and update pairs each call the DecompressionEngineRule method of that
        /// kind on master and slave.
        /// </summary>
        private static void RegisterDecompressionEngine(
            IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.DecompressionEngine] =
                new MultiNodeTransferHandler<DecompressionEngine, DEContract>(
                    (contract, list) => contract.DecompressionRule = list,
                    (configuration, contract) => configuration.AddToMasterDecompressionEngineRule(contract),
                    (configuration, contract) => configuration.AddToSlaveDecompressionEngineRule(contract),
                    (configuration, contract) => configuration.DeleteFromMasterDecompressionEngineRule(contract),
                    (configuration, contract) => configuration.DeleteFromSlaveDecompressionEngineRule(contract),
                    (configuration, contract) => configuration.UpdateToMasterDecompressionEngineRule(contract),
                    (configuration, contract) => configuration.UpdateToSlaveDecompressionEngineRule(contract));
        }

        /// <summary>
        /// Same shape as the advanced content filtering user handler, but with AFUserContract and
        /// the AttachmentFilteringUser configuration methods.
        /// </summary>
        private static void RegisterAttachmentFilteringUser(
            IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.AttachmentFilteringUser] =
                new MultiNodeTransferHandler<RuleUsers, AFUserContract>(
                    (contract, list) => contract.User = list,
                    (configuration, contract) => configuration.AddToMasterAttachmentFilteringUser(contract),
                    (configuration, contract) => configuration.AddToSlaveAttachmentFilteringUser(contract),
                    (configuration, contract) => configuration.DeleteFromMasterAttachmentFilteringUser(contract),
                    (configuration, contract) => configuration.DeleteFromSlaveAttachmentFilteringUser(contract),
                    null,
                    null);
        }

        /// <summary>
        /// The AFAttachment value is stored on AFAttContract.Attachment. Only the add and delete
        /// pairs are given, as with the other sub-list handlers.
        /// </summary>
        private static void RegisterAttachmentFilteringAttachment(
            IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.AttachmentFilteringAttachment] =
                new MultiNodeTransferHandler<AFAttachment, AFAttContract>(
                    (contract, list) => contract.Attachment = list,
                    (configuration, contract) => configuration.AddToMasterAttachmentFilteringAttachment(contract),
                    (configuration, contract) => configuration.AddToSlaveAttachmentFilteringAttachment(contract),
                    (configuration, contract) => configuration.DeleteFromMasterAttachmentFilteringAttachment(contract),
                    (configuration, contract) => configuration.DeleteFromSlaveAttachmentFilteringAttachment(contract),
                    null,
                    null);
        }

        /// <summary>
        /// Registered under Module.AttachmentFilteringRule. The AttachmentFiltering value is placed
        /// on AFContract.AttachmentRule, and all six lambdas call AttachmentFilteringRule methods.
        /// </summary>
        private static void RegisterAttachmentFiltering(
            IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.AttachmentFilteringRule] =
                new MultiNodeTransferHandler<AttachmentFiltering, AFContract>(
                    (contract, rule) => contract.AttachmentRule = rule,
                    (configuration, contract) => configuration.AddToMasterAttachmentFilteringRule(contract),
                    (configuration, contract) => configuration.AddToSlaveAttachmentFilteringRule(contract),
                    (configuration, contract) => configuration.DeleteFromMasterAttachmentFilteringRule(contract),
                    (configuration, contract) => configuration.DeleteFromSlaveAttachmentFilteringRule(contract),
                    (configuration, contract) => configuration.UpdateToMasterAttachmentFilteringRule(contract),
                    (configuration, contract) => configuration.UpdateToSlaveAttachmentFilteringRule(contract));
        }

        /// <summary>
        /// Third handler built on RuleUsers. It uses KFUserContract and the KeywordFilteringUser
        /// methods, with add and delete only.
        /// </summary>
        private static void RegisterKeywordFilteringUser(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.KeywordFilteringUser] =
                new MultiNodeTransferHandler<RuleUsers, KFUserContract>(
                    (contract, list) => contract.User = list,
                    (configuration, contract) => configuration.AddToMasterKeywordFilteringUser(contract),
                    (configuration, contract) => configuration.AddToSlaveKeywordFilteringUser(contract),
                    (configuration, contract) => configuration.DeleteFromMasterKeywordFilteringUser(contract),
                    (configuration, contract) => configuration.DeleteFromSlaveKeywordFilteringUser(contract),
                    null,
                    null);
        }

        /// <summary>
        /// The CCSubject value is stored on KFSubjContract.Subject. The four lambdas call the
        /// KeywordFilteringSubject add and delete methods, and update is null.
        /// </summary>
        private static void RegisterKeywordFilteringSubject(
            IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.KeywordFilteringSubject] =
                new MultiNodeTransferHandler<CCSubject, KFSubjContract>(
                    (contract, list) => contract.Subject = list,
                    (configuration, contract) => configuration.AddToMasterKeywordFilteringSubject(contract),
                    (configuration, contract) => configuration.AddToSlaveKeywordFilteringSubject(contract),
                    (configuration, contract) => configuration.DeleteFromMasterKeywordFilteringSubject(contract),
                    (configuration, contract) => configuration.DeleteFromSlaveKeywordFilteringSubject(contract),
                    null,
                    null);
        }

        /// <summary>
        /// The CCBody value goes onto KFBodyContract.Body, with add and delete pairs for
        /// KeywordFilteringBody and no update pair.
        /// </summary>
        private static void RegisterKeywordFilteringBody(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.KeywordFilteringBody] =
                new MultiNodeTransferHandler<CCBody, KFBodyContract>(
                    (contract, list) => contract.Body = list,
                    (configuration, contract) => configuration.AddToMasterKeywordFilteringBody(contract),
                    (configuration, contract) => configuration.AddToSlaveKeywordFilteringBody(contract),
                    (configuration, contract) => configuration.DeleteFromMasterKeywordFilteringBody(contract),
                    (configuration, contract) => configuration.DeleteFromSlaveKeywordFilteringBody(contract),
                    null,
                    null);
        }

        /// <summary>
        /// Keyword filtering attachments use CCAttachment and KFAttContract, not the AFAttachment
        /// and AFAttContract types of the attachment filtering module, though both contracts have
        /// an Attachment property.
        /// </summary>
        private static void RegisterKeywordFilteringAttachment(
            IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.KeywordFilteringAttachment] =
                new MultiNodeTransferHandler<CCAttachment, KFAttContract>(
                    (contract, list) => contract.Attachment = list,
                    (configuration, contract) => configuration.AddToMasterKeywordFilteringAttachment(contract),
                    (configuration, contract) => configuration.AddToSlaveKeywordFilteringAttachment(contract),
                    (configuration, contract) => configuration.DeleteFromMasterKeywordFilteringAttachment(contract),
                    (configuration, contract) => configuration.DeleteFromSlaveKeywordFilteringAttachment(contract),
                    null,
                    null);
        }

        /// <summary>
        /// Registered under Module.KeywordFilteringRule. The ContentChecking value is stored on
        /// KFContract.ContentRule, and this is the fourth handler with add, delete and update
        /// lambdas for both master and slave.
        /// </summary>
        private static void RegisterKeywordFiltering(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            transferHandlers[Module.KeywordFilteringRule] =
                new MultiNodeTransferHandler<ContentChecking, KFContract>(
                    (contract, rule) => contract.ContentRule = rule,
                    (configuration, contract) => configuration.AddToMasterKeywordFilteringRule(contract),
                    (configuration, contract) => configuration.AddToSlaveKeywordFilteringRule(contract),
                    (configuration, contract) => configuration.DeleteFromMasterKeywordFilteringRule(contract),
                    (configuration, contract) => configuration.DeleteFromSlaveKeywordFilteringRule(contract),
                    (configuration, contract) => configuration.UpdateToMasterKeywordFilteringRule(contract),
                    (configuration, contract) => configuration.UpdateToSlaveKeywordFilteringRule(contract));
        }
    }
}
