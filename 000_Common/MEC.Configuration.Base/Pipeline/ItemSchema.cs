/*
 * Holds the string keys under which a mail item's values live in Item.Properties and are read
 * through ItemHelpers.GetValue, plus the names of the queue's settings and of the antispam
 * engine's action values. The keys are compared exactly as written, since the item's Hashtable
 * uses the default case-sensitive comparison, so a property copied from the property bag under
 * another spelling is not found and the caller gets its default. All members are constants, so
 * their values are copied into every assembly that uses them, and a changed value takes effect
 * there only after that assembly is rebuilt.
 */
namespace MEC
{
    /// <summary>The names of a mail item's properties, and of the MiddleMan queue's settings.</summary>
    public static class ItemSchema
    {
        public const string PROPID_ItemUniqueEmailId = "ItemUniqueEmailId";
        public const string PROPID_ItemMessageId = "ItemMessageId";
        public const string PROPID_ItemSubject = "ItemSubject";
        public const string PROPID_ItemSize = "ItemSize";
        public const string PROPID_ItemSenderEmailAddress = "ItemSenderEmailAddress";
        public const string PROPID_ItemSenderName = "ItemSenderName";
        public const string PROPID_ItemScanDateTime = "ItemScanDateTime";
        /// <summary>
        /// The stored value is read as SCANDIRECTION through GetValue, which turns a number into
        /// the enum: a stored 1 gives SCANDIRECTION_OUTBOUND.
        /// </summary>
        public const string PROPID_ItemScanDirection = "ItemScanDirection";
        public const string PROPID_ItemAddrTo = "ItemAddrTo";
        public const string PROPID_ItemAddrCc = "ItemAddrCc";
        public const string PROPID_ItemThreatReport = "ItemThreatReport";

        // The item properties are the names in this namespace (the empty one: every name above and below).
        public const string PROP_NAMESPACE = "";
        public const string PROPID_ItemId = "ItemId";
        public const string PROPID_ItemIdShort = "ItemIdShort";
        public const string PROPID_ItemSenderAddrType = "ItemSenderAddrType";
        public const string PROPID_ItemDeliveryTime = "ItemDeliveryTime";
        public const string PROPID_ItemScanResult = "ItemScanResult";
        public const string PROPID_ItemDisplayTo = "ItemDisplayTo";
        public const string PROPID_ItemDisplayCc = "ItemDisplayCc";
        public const string PROPID_ItemStructure = "ItemStructure";
        public const string PROPID_ItemPartCount = "ItemPartCount";
        public const string PROPID_ItemMultiPartType = "ItemMultiPartType";
        public const string PROPID_ItemSourceClassId = "ItemSourceClassId";
        public const string PROPID_ItemSourceId = "ItemSourceId";
        public const string PROPID_ItemServerName = "ItemServerName";
        public const string PROPID_ItemRawDataFile = "ItemRawDataFile";
        /// <summary>
        /// Another name for the same key, so both read and write the ItemSize entry of the item.
        /// </summary>
        public const string PROPNAME_ItemSize = PROPID_ItemSize;

        /// <summary>
        /// These keys share the item's property table with the ones above, so a name here must
        /// differ from every other key, or the two values overwrite each other.
        /// </summary>
        public const string PROPID_ReportingBlockReason = "ReportingBlockReason";
        public const string PROPID_ReportingPluginId = "ReportingPluginId";
        public const string PROPID_ReportingFailedQueueTries = "ReportingFailedQueueTries";

        public const string LANDETRO_PROPID_RegistryRoot = "RegistryRoot";
        public const string LANDETRO_PROPID_MiddleManFolder = "MiddleManFolder";
        public const string LANDETRO_PROPID_RxLogFile = "RxLogFile";
        public const string LANDETRO_PROPID_TxLogFile = "TxLogFile";
        public const string LANDETRO_PROPID_NumberOfQueues = "NumberOfQueues";
        public const string LANDETRO_PROPID_QueueNameBase = "QueueNameBase";
        public const string LANDETRO_PROPID_RecoveryEnable = "RecoveryEnable";
        public const string LANDETRO_PROPID_QueueNameRecovery = "QueueNameRecovery";
        public const string LANDETRO_PROPID_RecoveryLogFile = "RecoveryLogFile";

        // The actions the antispam engine decides for a mail (CURRENT_ACTION: a set of action bits) and what they act on.
        public const string MES_ACTIONS_DEFINITIONS_NAMESPACE = "MesActions/";
        /// <summary>
        /// The prefix is joined at compile time, so this key is "MesActions/currentaction", and
        /// changing the prefix changes all six keys below it.
        /// </summary>
        public const string MES_ACTIONS_PROP_CURRENT_ACTION = MES_ACTIONS_DEFINITIONS_NAMESPACE + "currentaction";
        public const string MES_ACTIONS_PROP_MAIL_MESSAGE_ID = MES_ACTIONS_DEFINITIONS_NAMESPACE + "mail/messageid";
        public const string MES_ACTIONS_PROP_MAIL_SENDER = MES_ACTIONS_DEFINITIONS_NAMESPACE + "mail/sender";
        public const string MES_ACTIONS_PROP_MAIL_SUBJECT = MES_ACTIONS_DEFINITIONS_NAMESPACE + "mail/subject";
        public const string MES_ACTIONS_PROP_MAIL_BLOCK_REPORT = MES_ACTIONS_DEFINITIONS_NAMESPACE + "mail/blockreport";
        public const string MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST = MES_ACTIONS_DEFINITIONS_NAMESPACE + "mail/recipientlist";
    }
}
