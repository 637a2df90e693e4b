/*
 * Runs two repeating timers: one starts a transfer pass through
 * IMultiNodeTransferManager.ExecuteTransfers, and the other checks the Ticket Manager
 * certificates. Init must supply the transfer object, manager and handlers before StartTimers,
 * because both Elapsed handlers use them. Each handler stops its own timer and does its work only
 * when the multi-node status is not Off. It logs any exception, then restarts its timer under the
 * shared TransferRecordLockObject unless IsExiting is set, so runs of one timer do not overlap and
 * an exit request leaves it stopped.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using ZalriNia.Logger;
using System.IO;

namespace ZalriNia.CentralizedConfiguration
{
    internal class MultiNodeTransferTimerManager : IMultiNodeTransferTimerManager, IDisposable
    {
        private static readonly ILoggerEx _log = LogManager.GetLogger("Multinode.Transfers");

        private readonly System.Timers.Timer _globalTimer;
        private readonly System.Timers.Timer _ticketManagerTimer;
        private string _certificateDirectory;

        private MultiNodeTransfer _multiNodeTransfer;
        private IMultiNodeTransferManager _multiNodeTransferManager;
        private IDictionary<MEC.Configuration.Base.Module, IMultiNodeTransferHandler> _transferHandlers;
        private bool _isDisposed;

        /// <summary>
        /// Both intervals come from Cfg in milliseconds, as System.Timers.Timer expects. The timers
        /// are created here but do not run until StartTimers.
        /// </summary>
        public MultiNodeTransferTimerManager()
        {
            _globalTimer = new System.Timers.Timer(Cfg.TransferInterval);
            _globalTimer.AutoReset = true;
            _globalTimer.Elapsed += GlobalTimer_Elapsed;

            _log.Info("Setting Ticket Manager Tick Count to [{0}] milliseconds", Cfg.TicketManagerCheckInterval);
            _ticketManagerTimer = new Timer(Cfg.TicketManagerCheckInterval);
            _ticketManagerTimer.AutoReset = true;
            _ticketManagerTimer.Elapsed += TMTimer_Elapsed;
        }

        public void Init(MultiNodeTransfer multiNodeTransfer,
                         IMultiNodeTransferManager multiNodeTransferManager,
                         IDictionary<MEC.Configuration.Base.Module, IMultiNodeTransferHandler> transferHandlers)
        {
            _multiNodeTransfer = multiNodeTransfer;
            _multiNodeTransferManager = multiNodeTransferManager;
            _transferHandlers = transferHandlers;
            _certificateDirectory = CHelper.GetTicketManagerPath();
            _log.Info("Ticket Manager Certificates Path [{0}]", _certificateDirectory);
        }

        public void StartTimers()
        {
            _globalTimer.Start();
            _ticketManagerTimer.Start();
        }

        /// <summary>
        /// The status is read from the settings on every tick, so switching multi-node to Off takes
        /// effect at the next tick without restarting anything.
        /// </summary>
        private void GlobalTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _globalTimer.Stop();
            // The outer try covers reading the settings and the inner one covers the transfer
            // pass, so each failure gets its own log message and the timer still reaches the
            // restart below.
            try
            {
                if (_multiNodeTransfer.RemotingHelper.GetCentralizationSettings().MultiNodeSetup.Status !=
                    MEC.Configuration.Base.MultiNodeStatus.Off)
                {
                    try
                    {
                        _multiNodeTransferManager.ExecuteTransfers(_transferHandlers);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Error occured at DoWork() method. Error Message: {0}", ex.Message);
                        _log.Error("Full Error Details: {0}", ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error reading centralization settings. Error Message: {0}", ex.Message);
                _log.Error("Full Error Details: {0}", ex.ToString());
            }

            // This uses the same lock object that RecordTransferManager holds when it reads
            // IsExiting between rows. Once IsExiting is true, the timer is not started again.
            lock (_multiNodeTransfer.TransferRecordLockObject)
            {
                if (!_multiNodeTransfer.IsExiting)
                {
                    _globalTimer.Start();
                }
            }
        }

        private void TMTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _ticketManagerTimer.Stop();
            try
            {
                if (_multiNodeTransfer.RemotingHelper.GetCentralizationSettings().MultiNodeSetup.Status != MEC.Configuration.Base.MultiNodeStatus.Off)
                {
                    TicketManagerHelper.CheckTicketManagerCertificates(_multiNodeTransfer.RemotingHelper, _certificateDirectory);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error checking Ticket Manager certificates. Error Message: {0}", ex.Message);
                _log.Error("Full Error Details: {0}", ex.ToString());
            }
            lock (_multiNodeTransfer.TransferRecordLockObject)
            {
                if (!_multiNodeTransfer.IsExiting)
                {
                    _ticketManagerTimer.Start();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// _isDisposed makes repeated calls do nothing. The timers are disposed only when disposing
        /// is true, that is, on the explicit Dispose path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed) return;

            if (disposing)
            {
                if (_globalTimer != null)
                {
                    _globalTimer.Dispose();
                }

                if (_ticketManagerTimer != null)
                {
                    _ticketManagerTimer.Dispose();
                }
            }
            _isDisposed = true;
        }
    }
}
