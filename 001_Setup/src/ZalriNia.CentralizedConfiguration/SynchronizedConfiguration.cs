#region NameSpaces
using System;
using System.ServiceModel;
using System.Threading;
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

        /// <summary>
        /// Read on every access rather than cached, so callers always get the monitor
        /// CentralizedConfiguration currently holds.
        /// </summary>
        private static CTransfersMonitor TrxMonitor { get { return CentralizedConfiguration.TrxMonitor; } }

        // Runs a download started on a thread of its own: its failure is logged instead of ending the service.
        private static void LogDownloadFailure(ThreadStart download)
        {
            // All exceptions are caught because an unhandled one on a worker thread would end the
            // whole process.
            try { download(); }
            catch (Exception ex) { _log.Error("Error while downloading from master. Error Details: {0}", ex); }
        }
    }
}
