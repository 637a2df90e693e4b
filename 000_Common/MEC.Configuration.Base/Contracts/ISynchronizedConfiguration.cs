/*
 * Declares a WCF service contract through which configuration nodes exchange changes module by
 * module, from access control and content filtering to templates, tickets and virus scanning. No
 * operation sets IsOneWay, so each one is request-reply, even when it returns void: the caller
 * waits for the service and receives its faults as exceptions. Every Get…FromMaster that takes a
 * ChunkSize is paired with a parameterless Get…SizeFromMaster that returns an int, while the other
 * modules come back whole in one reply. By default WCF builds each message's action and body
 * element names from the method and parameter names, so renaming any of them here changes what
 * goes over the wire for every node.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// The multi-node configuration service: a slave sends its changes to the master (…ToMaster), the master
    /// applies them and forwards them to the other nodes (…ToSlave), and a node downloads a whole module in pages.
    /// </summary>
    [ServiceContract]
    public interface ISynchronizedConfiguration
    {
        /// <summary>
        /// Takes a Module value and returns one bool from the service side, so it can be asked
        /// before any of that module's Get…FromMaster calls are made.
        /// </summary>
        [OperationContract]
        bool IsModuleEnabled(Module module);

        [OperationContract]
        bool IsSMTPMode();

        /// <summary>
        /// Carries no data either way: a normal return only shows that the endpoint answered, and
        /// an unreachable service shows up as an exception on the calling side.
        /// </summary>
        [OperationContract]
        void TestConnection();

        [OperationContract]
        void AddToMasterAccessControlRule(AccessControlContract deContract);

        /// <summary>
        /// Each …ToSlave operation takes the same contract type as its …ToMaster twin, so a
        /// received payload can be passed on as it is, and only the operation name tells the
        /// direction.
        /// </summary>
        [OperationContract]
        void AddToSlaveAccessControlRule(AccessControlContract deContract);

        [OperationContract]
        void DeleteFromMasterAccessControlRule(AccessControlContract deContract);

        [OperationContract]
        void DeleteFromSlaveAccessControlRule(AccessControlContract deContract);

        [OperationContract]
        void UpdateToMasterAccessControlRule(AccessControlContract deContract);

        [OperationContract]
        void UpdateToSlaveAccessControlRule(AccessControlContract deContract);

        /// <summary>
        /// Takes no page argument and has no size call, returning a single AccessControlContract
        /// whose UsersList is a List&lt;User&gt;, and the add, delete and update calls also send a
        /// whole list.
        /// </summary>
        [OperationContract]
        AccessControlContract GetAccessControlRulesFromMaster();

        /// <summary>
        /// ACFContract has a single AdvancedRule field, so whatever PageSize says, one reply has
        /// room for just one AdvancedFiltering, with that rule's Users list inside it.
        /// </summary>
        [OperationContract]
        ACFContract GetAdvancedFilteringFromMaster(ChunkSize cs);

        /// <summary>
        /// The returned int is not labelled as a rule count or a page count, so paging code has to
        /// match the meaning the service gives it.
        /// </summary>
        [OperationContract]
        int GetAdvancedFilteringSizeFromMaster();

        /// <summary>
        /// The rule goes as one AdvancedFiltering inside ACFContract, with its ID string and Users
        /// list, along with the base class's timestamps and sender name.
        /// </summary>
        [OperationContract]
        void AddToMasterAdvancedFilteringRule(ACFContract acfContract);

        [OperationContract]
        void AddToSlaveAdvancedFilteringRule(ACFContract acfContract);

        [OperationContract]
        void DeleteFromMasterAdvancedFilteringRule(ACFContract acfContract);

        [OperationContract]
        void DeleteFromSlaveAdvancedFilteringRule(ACFContract acfContract);

        /// <summary>
        /// An update sends the whole rule object again rather than a list of changed fields, and
        /// AdvancedFiltering has both DisplayName and OldDisplayName for the sender to fill.
        /// </summary>
        [OperationContract]
        void UpdateToMasterAdvancedFilteringRule(ACFContract acfContract);

        [OperationContract]
        void UpdateToSlaveAdvancedFilteringRule(ACFContract acfContract);

        /// <summary>
        /// Moves one RuleUsers row on its own; the row carries UserID, RuleType and RuleDisplayName
        /// but has no field for the rule's ID.
        /// </summary>
        [OperationContract]
        void AddToMasterAdvancedFilteringUser(ACFUserContract acfuContract);

        [OperationContract]
        void AddToSlaveAdvancedFilteringUser(ACFUserContract acfuContract);

        [OperationContract]
        void DeleteFromMasterAdvancedFilteringUser(ACFUserContract acfuContract);

        [OperationContract]
        void DeleteFromSlaveAdvancedFilteringUser(ACFUserContract acfuContract);

        /// <summary>
        /// Takes a ChunkSize even though AntispamContract holds one Antispam object, and antispam
        /// offers only Update, with no Add or Delete.
        /// </summary>
        [OperationContract]
        AntispamContract GetAntispamFromMaster(ChunkSize cs);

        [OperationContract]
        int GetAntispamSizeFromMaster();

        [OperationContract]
        void UpdateToMasterAntispamRule(AntispamContract stContract);

        [OperationContract]
        void UpdateToSlaveAntispamRule(AntispamContract stContract);

        /// <summary>
        /// A page reply wraps one AttachmentFiltering, which brings its AttachmentList and Users
        /// along, while the …Attachment and …User calls send single rows instead.
        /// </summary>
        [OperationContract]
        AFContract GetAttachmentFilteringFromMaster(ChunkSize cs);

        [OperationContract]
        int GetAttachmentFilteringSizeFromMaster();

        /// <summary>
        /// AFAttachment carries only Item and RuleDisplayName, with no ParentID, so the row's rule
        /// is known by its display name alone.
        /// </summary>
        [OperationContract]
        void AddToMasterAttachmentFilteringAttachment(AFAttContract afaContract);

        [OperationContract]
        void AddToSlaveAttachmentFilteringAttachment(AFAttContract afaContract);

        [OperationContract]
        void DeleteFromMasterAttachmentFilteringAttachment(AFAttContract afaContract);

        [OperationContract]
        void DeleteFromSlaveAttachmentFilteringAttachment(AFAttContract afaContract);

        [OperationContract]
        void AddToMasterAttachmentFilteringRule(AFContract afContract);

        [OperationContract]
        void AddToSlaveAttachmentFilteringRule(AFContract afContract);

        [OperationContract]
        void DeleteFromMasterAttachmentFilteringRule(AFContract afContract);

        [OperationContract]
        void DeleteFromSlaveAttachmentFilteringRule(AFContract afContract);

        [OperationContract]
        void UpdateToMasterAttachmentFilteringRule(AFContract afContract);

        [OperationContract]
        void UpdateToSlaveAttachmentFilteringRule(AFContract afContract);

        [OperationContract]
        void AddToMasterAttachmentFilteringUser(AFUserContract afuContract);

        [OperationContract]
        void AddToSlaveAttachmentFilteringUser(AFUserContract afuContract);

        [OperationContract]
        void DeleteFromMasterAttachmentFilteringUser(AFUserContract afuContract);

        [OperationContract]
        void DeleteFromSlaveAttachmentFilteringUser(AFUserContract afuContract);

        [OperationContract]
        void AddToMasterAutoWhitelist(AWContract awlContract);

        [OperationContract]
        void AddToSlaveAutoWhitelist(AWContract awlContract);

        [OperationContract]
        void DeleteFromMasterAutoWhitelist(AWContract awlContract);

        [OperationContract]
        void DeleteFromSlaveAutoWhitelist(AWContract awlContract);

        /// <summary>
        /// Unlike the rule-based modules, a page here is a List&lt;AutoWhitelist&gt; inside
        /// AWContract, so one reply can hold many entries.
        /// </summary>
        [OperationContract]
        AWContract GetAutoWhitelistFromMaster(ChunkSize chunkSize);

        [OperationContract]
        int GetAutoWhitelistSizeFromMaster();

        [OperationContract]
        void UpdateToMasterAutoWhitelist(AWContract awlContract);

        [OperationContract]
        void UpdateToSlaveAutoWhitelist(AWContract awlContract);

        /// <summary>
        /// Autoupdate, like Antispam, is paged by ChunkSize but is only updated through this
        /// contract, never added or deleted.
        /// </summary>
        [OperationContract]
        AutoupdateContract GetAutoupdateFromMaster(ChunkSize cs);

        [OperationContract]
        int GetAutoupdateSizeFromMaster();

        [OperationContract]
        void UpdateToMasterAutoupdateRule(AutoupdateContract stContract);

        [OperationContract]
        void UpdateToSlaveAutoupdateRule(AutoupdateContract stContract);

        [OperationContract]
        DEContract GetDecompressionEngineFromMaster(ChunkSize cs);

        [OperationContract]
        int GetDecompressionEngineSizeFromMaster();

        [OperationContract]
        void AddToMasterDecompressionEngineExclusion(DEExclusionContract deeContract);

        [OperationContract]
        void AddToSlaveDecompressionEngineExclusion(DEExclusionContract deeContract);

        [OperationContract]
        void DeleteFromMasterDecompressionEngineExclusion(DEExclusionContract deeContract);

        [OperationContract]
        void DeleteFromSlaveDecompressionEngineExclusion(DEExclusionContract deeContract);

        /// <summary>
        /// Returns the exclusions for one rule, picked by its display name string rather than by
        /// ID, and each item is its own DEExclusionContract with its own timestamp and sender name
        /// fields.
        /// </summary>
        [OperationContract]
        List<DEExclusionContract> GetDecompressionEngineExclusionFromMaster(string ruleDisplayName);

        [OperationContract]
        void AddToMasterDecompressionEngineRule(DEContract deContract);

        [OperationContract]
        void AddToSlaveDecompressionEngineRule(DEContract deContract);

        [OperationContract]
        void DeleteFromMasterDecompressionEngineRule(DEContract deContract);

        [OperationContract]
        void DeleteFromSlaveDecompressionEngineRule(DEContract deContract);

        [OperationContract]
        void UpdateToMasterDecompressionEngineRule(DEContract deContract);

        [OperationContract]
        void UpdateToSlaveDecompressionEngineRule(DEContract deContract);

        /// <summary>
        /// The email exploit settings and their list come back whole, since neither Get takes a
        /// ChunkSize or has a size call.
        /// </summary>
        [OperationContract]
        EEContract GetEmailExploitFromMaster();

        [OperationContract]
        EELContract GetEmailExploitListFromMaster();

        [OperationContract]
        void UpdateToMasterEmailExploit(EEContract eeContract);

        [OperationContract]
        void UpdateToSlaveEmailExploit(EEContract eeContract);

        /// <summary>
        /// The list moves as a whole List&lt;EmailExploitListItem&gt; inside EELContract, and Add
        /// is the only write operation offered for it.
        /// </summary>
        [OperationContract]
        void AddToMasterEmailExploitList(EELContract eelContract);

        [OperationContract]
        void AddToSlaveEmailExploitList(EELContract eelContract);

        /// <summary>
        /// General settings are paged and have the full Add, Delete and Update set in both
        /// directions, six write operations in all.
        /// </summary>
        [OperationContract]
        GeneralSettingsSyncContract GetGeneralSettingsFromMaster(ChunkSize cs);

        [OperationContract]
        int GetGeneralSettingsSizeFromMaster();

        [OperationContract]
        void AddToMasterGeneralSettingsRule(GeneralSettingsSyncContract stContract);

        [OperationContract]
        void AddToSlaveGeneralSettingsRule(GeneralSettingsSyncContract stContract);

        [OperationContract]
        void DeleteFromMasterGeneralSettingsRule(GeneralSettingsSyncContract stContract);

        [OperationContract]
        void DeleteFromSlaveGeneralSettingsRule(GeneralSettingsSyncContract stContract);

        [OperationContract]
        void UpdateToMasterGeneralSettingsRule(GeneralSettingsSyncContract stContract);

        [OperationContract]
        void UpdateToSlaveGeneralSettingsRule(GeneralSettingsSyncContract stContract);

        [OperationContract]
        void AddToMasterGlobalBlacklist(GBContract gblContract);

        [OperationContract]
        void AddToSlaveGlobalBlacklist(GBContract gblContract);

        [OperationContract]
        void DeleteFromMasterGlobalBlacklist(GBContract gblContract);

        [OperationContract]
        void DeleteFromSlaveGlobalBlacklist(GBContract gblContract);

        /// <summary>
        /// A page reply carries a List&lt;GlobalBlacklist&gt; together with
        /// IsGlobalBlacklistEnabled, so each page reply has a field for the flag.
        /// </summary>
        [OperationContract]
        GBContract GetGlobalBlacklistFromMaster(ChunkSize chunkSize);

        [OperationContract]
        int GetGlobalBlacklistSizeFromMaster();

        [OperationContract]
        void UpdateToMasterGlobalBlacklist(GBContract gblContract);

        [OperationContract]
        void UpdateToSlaveGlobalBlacklist(GBContract gblContract);

        [OperationContract]
        void AddToMasterGlobalWhitelist(GWContract gwlContract);

        [OperationContract]
        void AddToSlaveGlobalWhitelist(GWContract gwlContract);

        [OperationContract]
        void DeleteFromMasterGlobalWhitelist(GWContract gwlContract);

        [OperationContract]
        void DeleteFromSlaveGlobalWhitelist(GWContract gwlContract);

        [OperationContract]
        GWContract GetGlobalWhitelistFromMaster(ChunkSize chunkSize);

        [OperationContract]
        int GetGlobalWhitelistSizeFromMaster();

        [OperationContract]
        void UpdateToMasterGlobalWhitelist(GWContract gwlContract);

        [OperationContract]
        void UpdateToSlaveGlobalWhitelist(GWContract gwlContract);

        /// <summary>
        /// The HTML sanitizer settings travel whole with no paging, and the Update pair is the only
        /// write offered.
        /// </summary>
        [OperationContract]
        HtmlSanitizerObjContract GetHtmlSanitizerFromMaster();

        [OperationContract]
        void UpdateToMasterHtmlSanitizerSettings(HtmlSanitizerObjContract contract);

        [OperationContract]
        void UpdateToSlaveHtmlSanitizerSettings(HtmlSanitizerObjContract acfContract);

        /// <summary>
        /// Keyword filtering has Add and Delete pairs for five kinds of row (attachment, body,
        /// rule, subject and user), more than any other module here, and only the rule kind has
        /// Update.
        /// </summary>
        [OperationContract]
        KFContract GetKeywordFilteringFromMaster(ChunkSize cs);

        [OperationContract]
        int GetKeywordFilteringSizeFromMaster();

        [OperationContract]
        void AddToMasterKeywordFilteringAttachment(KFAttContract kfaContract);

        [OperationContract]
        void AddToSlaveKeywordFilteringAttachment(KFAttContract kfaContract);

        [OperationContract]
        void DeleteFromMasterKeywordFilteringAttachment(KFAttContract kfaContract);

        [OperationContract]
        void DeleteFromSlaveKeywordFilteringAttachment(KFAttContract kfaContract);

        [OperationContract]
        void AddToMasterKeywordFilteringBody(KFBodyContract kfbContract);

        [OperationContract]
        void AddToSlaveKeywordFilteringBody(KFBodyContract kfbContract);

        [OperationContract]
        void DeleteFromMasterKeywordFilteringBody(KFBodyContract kfbContract);

        [OperationContract]
        void DeleteFromSlaveKeywordFilteringBody(KFBodyContract kfbContract);

        [OperationContract]
        void AddToMasterKeywordFilteringRule(KFContract kfContract);

        [OperationContract]
        void AddToSlaveKeywordFilteringRule(KFContract kfContract);

        [OperationContract]
        void DeleteFromMasterKeywordFilteringRule(KFContract kfContract);

        [OperationContract]
        void DeleteFromSlaveKeywordFilteringRule(KFContract kfContract);

        [OperationContract]
        void UpdateToMasterKeywordFilteringRule(KFContract kfContract);

        [OperationContract]
        void UpdateToSlaveKeywordFilteringRule(KFContract kfContract);

        [OperationContract]
        void AddToMasterKeywordFilteringSubject(KFSubjContract kfsContract);

        [OperationContract]
        void AddToSlaveKeywordFilteringSubject(KFSubjContract kfsContract);

        [OperationContract]
        void DeleteFromMasterKeywordFilteringSubject(KFSubjContract kfsContract);

        [OperationContract]
        void DeleteFromSlaveKeywordFilteringSubject(KFSubjContract kfsContract);

        [OperationContract]
        void AddToMasterKeywordFilteringUser(KFUserContract kfuContract);

        [OperationContract]
        void AddToSlaveKeywordFilteringUser(KFUserContract kfuContract);

        [OperationContract]
        void DeleteFromMasterKeywordFilteringUser(KFUserContract kfuContract);

        [OperationContract]
        void DeleteFromSlaveKeywordFilteringUser(KFUserContract kfuContract);

        /// <summary>
        /// Local domains come in two families, …LocalDomain and …LocalDomainRule, both using
        /// LDContract, so the operation called, not the payload type, says which set a change
        /// belongs to.
        /// </summary>
        [OperationContract]
        void AddToMasterLocalDomain(LDContract ldContract);

        [OperationContract]
        void AddToSlaveLocalDomain(LDContract ldContract);

        [OperationContract]
        void DeleteFromMasterLocalDomain(LDContract ldContract);

        [OperationContract]
        void DeleteFromSlaveLocalDomain(LDContract ldContract);

        [OperationContract]
        LDContract GetLocalDomainFromMaster(ChunkSize cs);

        [OperationContract]
        int GetLocalDomainSizeFromMaster();

        [OperationContract]
        void AddToMasterLocalDomainRule(LDContract stContract);

        [OperationContract]
        void AddToSlaveLocalDomainRule(LDContract stContract);

        [OperationContract]
        void DeleteFromMasterLocalDomainRule(LDContract stContract);

        [OperationContract]
        void DeleteFromSlaveLocalDomainRule(LDContract stContract);

        /// <summary>
        /// Pages the rule family apart from GetLocalDomainFromMaster and has its own size call,
        /// though both return LDContract.
        /// </summary>
        [OperationContract]
        LDContract GetLocalDomainRuleFromMaster(ChunkSize cs);

        [OperationContract]
        int GetLocalDomainRuleSizeFromMaster();

        /// <summary>
        /// Returns one DateTime per module, and the change contracts carry OldUpdateDate and
        /// NewUpdateDate of the same type, so the values can be compared directly.
        /// </summary>
        [OperationContract]
        DateTime GetModuleTimestamp(Module module);

        [OperationContract]
        void AddToMasterPerimeterSMTP(PSContract psContract);

        [OperationContract]
        void AddToSlavePerimeterSMTP(PSContract psContract);

        [OperationContract]
        void DeleteFromMasterPerimeterSMTP(PSContract psContract);

        [OperationContract]
        void DeleteFromSlavePerimeterSMTP(PSContract psContract);

        /// <summary>
        /// Perimeter SMTP entries are paged and have Add, Delete and Update in both directions.
        /// </summary>
        [OperationContract]
        PSContract GetPerimeterSMTPFromMaster(ChunkSize cs);

        [OperationContract]
        int GetPerimeterSMTPSizeFromMaster();

        [OperationContract]
        void UpdateToMasterPerimeterSMTP(PSContract psContract);

        [OperationContract]
        void UpdateToSlavePerimeterSMTP(PSContract psContract);

        /// <summary>
        /// The personal blacklist and whitelist follow the global lists' pattern: add, delete,
        /// update, and a paged Get with its size call.
        /// </summary>
        [OperationContract]
        void AddToMasterPersonalBlacklist(PBContract pblContract);

        [OperationContract]
        void AddToSlavePersonalBlacklist(PBContract pblContract);

        [OperationContract]
        void DeleteFromMasterPersonalBlacklist(PBContract pblContract);

        [OperationContract]
        void DeleteFromSlavePersonalBlacklist(PBContract pblContract);

        [OperationContract]
        PBContract GetPersonalBlacklistFromMaster(ChunkSize chunkSize);

        [OperationContract]
        int GetPersonalBlacklistSizeFromMaster();

        [OperationContract]
        void UpdateToMasterPersonalBlacklist(PBContract pblContract);

        [OperationContract]
        void UpdateToSlavePersonalBlacklist(PBContract pblContract);

        [OperationContract]
        void AddToMasterPersonalWhitelist(PWContract pwlContract);

        [OperationContract]
        void AddToSlavePersonalWhitelist(PWContract pwlContract);

        [OperationContract]
        void DeleteFromMasterPersonalWhitelist(PWContract pwlContract);

        [OperationContract]
        void DeleteFromSlavePersonalWhitelist(PWContract pwlContract);

        [OperationContract]
        PWContract GetPersonalWhitelistFromMaster(ChunkSize cs);

        [OperationContract]
        int GetPersonalWhitelistSizeFromMaster();

        [OperationContract]
        void UpdateToMasterPersonalWhitelist(PWContract pwlContract);

        [OperationContract]
        void UpdateToSlavePersonalWhitelist(PWContract pwlContract);

        /// <summary>
        /// Plugin groups are paged but only updated; no Add or Delete exists for them.
        /// </summary>
        [OperationContract]
        PluginGroupContract GetPluginGroupFromMaster(ChunkSize cs);

        [OperationContract]
        int GetPluginGroupSizeFromMaster();

        [OperationContract]
        void UpdateToMasterPluginGroupRule(PluginGroupContract stContract);

        [OperationContract]
        void UpdateToSlavePluginGroupRule(PluginGroupContract stContract);

        /// <summary>
        /// SMTP users can be added, deleted and paged, but there is no Update operation for them.
        /// </summary>
        [OperationContract]
        void AddToMasterSMTPUser(SUContract suContract);

        [OperationContract]
        void AddToSlaveSMTPUser(SUContract suContract);

        [OperationContract]
        void DeleteFromMasterSMTPUser(SUContract suContract);

        [OperationContract]
        void DeleteFromSlaveSMTPUser(SUContract suContract);

        [OperationContract]
        SUContract GetSMTPUserFromMaster(ChunkSize cs);

        [OperationContract]
        int GetSMTPUserSizeFromMaster();

        [OperationContract]
        void AddToMasterTemplateManager(TEMContract tmContract);

        [OperationContract]
        void AddToSlaveTemplateManager(TEMContract tmContract);

        /// <summary>
        /// Fetches one template by a TemplateName argument, while GetTemplateNamesFromMaster
        /// returns plain strings, not TemplateName values.
        /// </summary>
        [OperationContract]
        TEMContract GetTemplateManagerFromMaster(TemplateName templateName);

        [OperationContract]
        IList<string> GetTemplateNamesFromMaster();

        /// <summary>
        /// Tickets can only be added, and their Get is paged by ChunkSize with a size call.
        /// </summary>
        [OperationContract]
        void AddToMasterTicketManager(TMContract tmContract);

        [OperationContract]
        void AddToSlaveTicketManager(TMContract tmContract);

        [OperationContract]
        TMContract GetTicketManagerFromMaster(ChunkSize chunkSize);

        [OperationContract]
        int GetTicketManagerSizeFromMaster();

        /// <summary>
        /// The Trojan settings come back whole with no ChunkSize and change only through the Update
        /// pair.
        /// </summary>
        [OperationContract]
        TRContract GetTrojanFromMaster();

        [OperationContract]
        void UpdateToMasterTrojan(TRContract trContract);

        [OperationContract]
        void UpdateToSlaveTrojan(TRContract trContract);

        /// <summary>
        /// All virus scan entries come back as one List&lt;VSContract&gt; in a single reply, while
        /// each Update call sends one VSContract.
        /// </summary>
        [OperationContract]
        List<VSContract> GetAllVirusScanFromMaster();

        [OperationContract]
        VSLContract GetVirusScanListFromMaster();

        [OperationContract]
        void UpdateToMasterVirusScan(VSContract vclContract);

        [OperationContract]
        void UpdateToSlaveVirusScan(VSContract vclContract);

        /// <summary>
        /// VSLContract covers the scan list as a whole and is read without paging through
        /// GetVirusScanListFromMaster.
        /// </summary>
        [OperationContract]
        void UpdateToMasterVirusScanList(VSLContract vslContract);

        [OperationContract]
        void UpdateToSlaveVirusScanList(VSLContract vslContract);

        /// <summary>
        /// The priority list is read whole and written through its own Update pair, separate from
        /// the scan list's settings.
        /// </summary>
        [OperationContract]
        VSLPriorityContract GetVirusScanListPriorityListFromMaster();

        [OperationContract]
        void UpdateToMasterVirusScanListPriority(VSLPriorityContract vslpContract);

        [OperationContract]
        void UpdateToSlaveVirusScanListPriority(VSLPriorityContract vslpContract);
    }
}
