/*
 * Lists the modules as numbered values 0 to 36, then adds alias names that each equal one of those
 * values. An alias is not a new module: it compares equal to its target, and a cast to int gives
 * the target's number.
 */
namespace MEC.Configuration.Base
{
    /// <summary>
    /// The modules that multi-node setups keep in step (timestamps, transfer rows, transfer handlers).
    /// One module keeps one value: the other names are the names callers give it.
    /// </summary>
    public enum Module
    {
        /// <summary>
        /// These numbers are what the int form of a module holds, so renumbering one changes the
        /// meaning of any int value of that module.
        /// </summary>
        GlobalWhitelist = 0,
        GlobalBlacklist = 1,
        AutoWhitelist = 2,
        PersonalWhitelist = 3,
        PersonalBlacklist = 4,
        KeywordFiltering = 5,
        KeywordFilteringAttachment = 6,
        KeywordFilteringBody = 7,
        KeywordFilteringSubject = 8,
        KeywordFilteringUser = 9,
        AttachmentFiltering = 10,
        AttachmentFilteringAttachment = 11,
        AttachmentFilteringUser = 12,
        DecompressionEngine = 13,
        DecompressionEngineExclusion = 14,
        AdvancedFiltering = 15,
        AdvancedFilteringUser = 16,
        TemplateManager = 17,
        TicketManager = 18,
        GeneralSettings = 19,
        Autoupdate = 20,
        PluginGroup = 21,
        Antispam = 22,
        LocalDomain = 23,
        PerimeterSmtpServer = 24,
        SmtpUser = 25,
        AccessControl = 26,
        HtmlSanitizer = 27,
        VirusScan = 28,
        VirusScanList = 29,
        VirusScanListPriority = 30,
        Trojan = 31,
        EmailExploit = 32,
        EmailExploitList = 33,
        AdminExceptions = 34,
        IPReputation_LocalWhitelist = 35,
        IPReputation_LocalBlacklist = 36,

        /// <summary>
        /// Aliases share their target's constant, so Module.Spam == Module.GlobalWhitelist is true
        /// (both 0), and a switch cannot list both as case labels.
        /// </summary>
        GlobalWhiteList = GlobalWhitelist,
        GlobalWL = GlobalWhitelist,
        /// <summary>
        /// GWL and GlobalWL are further names for 0; Enum.Parse accepts any of these names and
        /// returns that same value.
        /// </summary>
        GWL = GlobalWhitelist,
        Spam = GlobalWhitelist,

        GlobalBlackList = GlobalBlacklist,
        GlobalBL = GlobalBlacklist,

        PersonalWhiteList = PersonalWhitelist,
        PersonalWL = PersonalWhitelist,
        BECWhitelist = PersonalWhitelist,

        PersonalBlackList = PersonalBlacklist,
        /// <summary>
        /// AUTOWHITELIST is 4, the value of PersonalBlacklist, not 2 like AutoWhitelist; enum names
        /// are case-sensitive, so the two are separate members.
        /// </summary>
        AUTOWHITELIST = PersonalBlacklist,
        BECBlacklist = PersonalBlacklist,

        /// <summary>
        /// Seven names here all mean 5; when a value has several names, ToString can return any of
        /// them, so compare values, not names.
        /// </summary>
        KeywordFilteringRule = KeywordFiltering,
        keywordFiltering = KeywordFiltering,
        KEYWORD_FILTERING = KeywordFiltering,
        ContentFiltering_KeywordFiltering = KeywordFiltering,
        ContentCheck = KeywordFiltering,
        ContentChecking = KeywordFiltering,
        Keywords_Header = KeywordFiltering,

        /// <summary>
        /// Keywords_TextBody equals 6, the same value as KeywordFilteringAttachment.
        /// </summary>
        ContentCheck_Attachment_List = KeywordFilteringAttachment,
        Keywords_TextBody = KeywordFilteringAttachment,

        ContentFiltering_KeywordFilteringBody = KeywordFilteringBody,
        ContentCheck_Body_List = KeywordFilteringBody,
        Keywords_HTMLBody = KeywordFilteringBody,

        ContentFiltering_KeywordFilteringSubject = KeywordFilteringSubject,
        ContentCheck_Subject_List = KeywordFilteringSubject,
        Keywords_Subject = KeywordFilteringSubject,

        ContentFiltering_KeywordFilteringUsers = KeywordFilteringUser,
        ContentCheck_RuleUsers = KeywordFilteringUser,
        Keywords_BodyAuto = KeywordFilteringUser,

        ATTACHMENTFILTERING = AttachmentFiltering,
        AttachmentFilteringRule = AttachmentFiltering,
        Attachment = AttachmentFiltering,

        ATTACHMENTFILTERING_ATTACHMENT = AttachmentFilteringAttachment,
        Attachment_Extension = AttachmentFilteringAttachment,

        ATTACHMENTFILTERING_USER = AttachmentFilteringUser,
        AttachmentFilteringRuleUser = AttachmentFilteringUser,
        Attachment_Type = AttachmentFilteringUser,

        Decompression = DecompressionEngine,
        Decompression_Compression = DecompressionEngine,

        DecompressionEngineExclusions = DecompressionEngineExclusion,
        DecompressionEngine_Exlusion = DecompressionEngineExclusion,
        Decompression_Optimization = DecompressionEngineExclusion,

        AdvancedContentFiltering = AdvancedFiltering,
        ContentFiltering = AdvancedFiltering,
        Advanced_EncodingExploits = AdvancedFiltering,

        AdvancedContentFilteringUser = AdvancedFilteringUser,
        ContentFilteringAdUsers = AdvancedFilteringUser,
        Advanced_NewlineFlooding = AdvancedFilteringUser,

        Templates = TemplateManager,
        Template_Misc = TemplateManager,

        /// <summary>
        /// Four names resolve to 19, so a lookup keyed by Module finds GeneralSettings whichever of
        /// them is passed.
        /// </summary>
        ControlLists = GeneralSettings,
        ControlListGeneralSettings = GeneralSettings,
        Settings = GeneralSettings,
        BodyModifierTag = GeneralSettings,

        ControlLists_Autoupdate = Autoupdate,
        BodyModifierTag_Text = Autoupdate,

        Plugins = PluginGroup,
        ControlListPluginGroup = PluginGroup,
        BodyModifier_Middle = PluginGroup,

        ControlLists_Antispam = Antispam,
        BodyModifier_Simple = Antispam,

        LocalDomains = LocalDomain,

        PerimeterSMTP = PerimeterSmtpServer,
        PerimeterSMTPServer = PerimeterSmtpServer,
        PerimeterSmtp = PerimeterSmtpServer,
        PerimeterSmtpServers = PerimeterSmtpServer,

        /// <summary>
        /// SMTPUser and smtpUser differ from SmtpUser only by case, and all three are 25.
        /// </summary>
        SMTPUser = SmtpUser,
        smtpUser = SmtpUser,

        ACCESS_CONTROL = AccessControl,

        htmlSanitizer = HtmlSanitizer,
        /// <summary>
        /// IPReputation_Wl_Bl_Settings equals 27, the HtmlSanitizer value, and is distinct from
        /// IPReputation_LocalWhitelist (35) and IPReputation_LocalBlacklist (36).
        /// </summary>
        IPReputation_Wl_Bl_Settings = HtmlSanitizer,

        VIRUS_SCAN = VirusScan,
        VirusScanGeneral = VirusScan,
        AvScanningConfiguration = VirusScan,

        AVVirusScanList = VirusScanList,
        VirusScan_ItemList = VirusScanList,
        AvailableAVEngines = VirusScanList,

        AVVirusScanListPriority = VirusScanListPriority,
        VirusScanList_Priorities = VirusScanListPriority,
        SelectedAVEngines = VirusScanListPriority,

        /// <summary>
        /// SMTPAuthenticationAttempts equals 31 (Trojan).
        /// </summary>
        SMTPAuthenticationAttempts = Trojan,

        Exploit = EmailExploit,
        FakeEmailDelivery = EmailExploit,

        /// <summary>
        /// EmailExploitList (33) has only this alias, while AdminExceptions (34),
        /// IPReputation_LocalWhitelist (35) and IPReputation_LocalBlacklist (36) have none.
        /// </summary>
        NetworkTarpitting = EmailExploitList
    }
}
