#region NameSpaces
using System.ServiceModel;
using MEC.Configuration.Base;
using ZalriNia.Logger;
#endregion

namespace ZalriNia.CentralizedConfiguration
{
    /// <summary>
    /// Provides all Centralization services
    /// </summary>
    [ServiceBehavior(MaxItemsInObjectGraph = int.MaxValue)]
    public partial class SynchronizedConfiguration : ISynchronizedConfiguration
    {
        private const string AttachmentFilterDisabled
            = "Attachment Filtering is disabled...returning";

        private static ILoggerEx _log = MasterLogger.Instance;

        private static CTransfersMonitor TrxMonitor { get { return CentralizedConfiguration.TrxMonitor; } }
    }
}
