namespace MEC
{
    /// <summary>The names of a mail item's properties.</summary>
    public static class ItemSchema
    {
        public const string PROPID_ItemId = "ItemId";
        public const string PROPID_ItemUniqueEmailId = "ItemUniqueEmailId";
        public const string PROPID_ItemMessageId = "ItemMessageId";
        public const string PROPID_ItemSubject = "ItemSubject";
        public const string PROPID_ItemSize = "ItemSize";
        public const string PROPID_ItemSenderEmailAddress = "ItemSenderEmailAddress";
        public const string PROPID_ItemSenderAddrType = "ItemSenderAddrType";
        public const string PROPID_ItemDeliveryTime = "ItemDeliveryTime";
        public const string PROPID_ItemScanDateTime = "ItemScanDateTime";
        public const string PROPID_ItemScanDirection = "ItemScanDirection";
        public const string PROPID_ItemScanResult = "ItemScanResult";
        public const string PROPID_ItemAddrTo = "ItemAddrTo";
        public const string PROPID_ItemThreatReport = "ItemThreatReport";
        public const string PROPID_ItemStructure = "ItemStructure";
        public const string PROPID_ItemPartCount = "ItemPartCount";
        public const string PROPID_ItemMultiPartType = "ItemMultiPartType";
        public const string PROPID_ItemSourceClassId = "ItemSourceClassId";
        public const string PROPID_ItemSourceId = "ItemSourceId";
        public const string PROPID_ItemServerName = "ItemServerName";
        public const string PROPID_ItemRawDataFile = "ItemRawDataFile";
        public const string PROPID_ItemIdShort = "ItemIdShort";
    }
}
