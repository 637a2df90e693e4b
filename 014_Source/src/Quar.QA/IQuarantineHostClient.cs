using System.Collections;
using MEC.Configuration.Base;

namespace Quar.QA
{
    /// <summary>A quarantine action that sends its items to the quarantine host (QuarantineAction, MEC.QAS.QAPlugin): what HostResubmission uses.</summary>
    public interface IQuarantineHostClient
    {
        CentralizationObj CentralizationSettings { get; }
        bool IsLocalMachine(string hostNameOrAddress);
        /// <summary>
        /// Returns true only when the host accepted the item. False means centralization is off or
        /// the send failed, and the caller keeps the item locally.
        /// </summary>
        bool IsSavedOnHost(string filePath = null, Hashtable itemProps = null, QuarantineItem prePopulatedQuarItem = null, bool isFromResubmission = false);
        /// <summary>What it quarantines, and so the local store it resubmits: spam (IQuar) or malware (QSS).</summary>
        ItemType QuarantineItemType { get; }
    }
}
