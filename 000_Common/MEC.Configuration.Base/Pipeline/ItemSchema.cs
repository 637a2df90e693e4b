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
        public const string PROPID_ItemScanDirection = "ItemScanDirection";
        public const string PROPID_ItemAddrTo = "ItemAddrTo";
        public const string PROPID_ItemAddrCc = "ItemAddrCc";
        public const string PROPID_ItemThreatReport = "ItemThreatReport";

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
    }
}
