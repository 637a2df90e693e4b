using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace MEC.Configuration.Base
{
    /// <summary>A quarantined mail sent to the quarantine host: its properties in headers, the raw mail streamed as the body.</summary>
    [MessageContract]
    public class QuarantineItem
    {
        public QuarantineItem()
        {
            Recipients = new List<QuarantineEmailAddress>();
        }

        [MessageHeader] public Guid Id { get; set; }
        [MessageHeader] public ItemType Type { get; set; }
        [MessageHeader] public string MessageId { get; set; }
        [MessageHeader] public string Subject { get; set; }
        [MessageHeader] public QuarantineEmailAddress Sender { get; set; }
        [MessageHeader] public List<QuarantineEmailAddress> Recipients { get; set; }
        [MessageHeader] public SCANDIRECTION Direction { get; set; }
        [MessageHeader] public DateTime DeliveryTime { get; set; }
        [MessageHeader] public DateTime ScanTime { get; set; }
        [MessageHeader] public int ScanResult { get; set; }
        [MessageHeader] public long Size { get; set; }
        [MessageHeader] public int SourceClassId { get; set; }
        [MessageHeader] public int SourceId { get; set; }
        [MessageHeader] public int MultiPartType { get; set; }
        [MessageHeader] public int PartCount { get; set; }
        [MessageHeader] public string ThreatsXML { get; set; }
        [MessageHeader] public string ThreatsDetail { get; set; }
        [MessageHeader] public int ThreatsPlugin { get; set; }
        [MessageHeader] public string ServerName { get; set; }

        [MessageBodyMember] public Stream Content { get; set; }
    }

    [DataContract]
    public class QuarantineEmailAddress
    {
        [DataMember] public string Address { get; set; }
        [DataMember] public AddressType Type { get; set; }
    }

    /// <summary>
    /// Which store takes the item. One store keeps one value: the other names are the names callers give it
    /// (the antispam action sends its items as ITEM_TYPE_UNKNOWN, the malware action as Email).
    /// </summary>
    [DataContract]
    public enum ItemType
    {
        [EnumMember] Spam = 0,
        [EnumMember] Malware = 1,

        ITEM_TYPE_UNKNOWN = Spam,
        Email = Malware
    }

    /// <summary>
    /// The kind of an address: SMTP or Exchange. One kind keeps one value: the other names are the names callers give it
    /// (the antispam action names its SMTP addresses by their part in the mail).
    /// </summary>
    [DataContract]
    public enum AddressType
    {
        [EnumMember] Smtp = 0,
        [EnumMember] EX = 1,

        SMTP = Smtp,
        ADDRESS_TYPE_SENDER = Smtp,
        ADDRESS_TYPE_RECIPIENT = Smtp
    }

    /// <summary>The direction the mail was scanned in (the item property ItemSchema.PROPID_ItemScanDirection).</summary>
    [DataContract]
    public enum SCANDIRECTION
    {
        [EnumMember] SCANDIRECTION_INBOUND = 0,
        [EnumMember] SCANDIRECTION_OUTBOUND = 1,
        [EnumMember] SCANDIRECTION_INTERNAL = 2
    }
}
