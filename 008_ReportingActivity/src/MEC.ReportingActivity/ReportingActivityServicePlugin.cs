/*
 * Hosts a reporting activity as a service plugin that reads MiddleMan queue messages on a
 * background worker and passes each one to ReportingActivity. Init creates and initializes the
 * ReportingActivity. Start opens the main and recovery readers and launches the worker. Stop ends
 * the queue wait and asks the worker to cancel. The worker first drains the recovery queue, then
 * takes main-queue messages one at a time; any failure switches it into a recovery mode that
 * sleeps ten minutes and drains the recovery queue again before it resumes.
 */
using System;
using System.ComponentModel;
using System.Runtime.Remoting;
using System.Threading;
using ZalriNia.Logger;
using ML.Svc;
using LANDETRO.ML.MiddleMan;

namespace MEC.ReportingActivity
{
    public class ReportingActivityServicePlugin : MarshalByRefObject, IServicePlugin
    {
        public static ILoggerEx Log = LogManager.GetLogger("ReportingActivity");

        #region Private variables

        private string _settingsdir;
        private IServiceHost _host;

        private IMiddleManRxRecovery _middleManRxRecovery;
        private IMiddleManRx _middleManRx;

        private ReportingActivity _reportingActivity;

        /// <summary>
        /// Runs MsmqWorkerProc. Cancellation is cooperative, so every loop in the worker polls
        /// CancellationPending.
        /// </summary>
        private readonly BackgroundWorker _worker = new BackgroundWorker();

        /// <summary>
        /// Consulted before each message to decide whether the configuration must be reloaded.
        /// </summary>
        private readonly RefreshContextHelper _rch = new RefreshContextHelper();

        #endregion

        public ReportingActivityServicePlugin()
        {
            _worker.WorkerSupportsCancellation = true;
            _worker.DoWork += MsmqWorkerProc;
        }

        /// <summary>
        /// Returning null gives this remoted object an unlimited lease, so remoting never expires
        /// it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region Private methods

        /// <summary>
        /// Runs until cancellation or until the main queue returns null. While inRecovery is set,
        /// the main queue is not read.
        /// </summary>
        private void MsmqWorkerProc(object sender, DoWorkEventArgs args)
        {
            bool inRecovery = false;

            Log.Info("Background working is started, processing any items in recovery queue ...");
            // Reset before draining so the GetNext loop walks the recovery queue from its start; a
            // null from GetNext means nothing is left.
            _middleManRxRecovery.Reset();

            try
            {
                while (!_worker.CancellationPending)
                {
                    IMiddleManRxMessage recoveryMessage = _middleManRxRecovery.GetNext();
                    if (recoveryMessage == null)
                        break;

                    ProcessMsmqItem(recoveryMessage);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception while processing recovery: {0}", ex);
                // The failing message was already aborted in ProcessMsmqItem; the loop below
                // sleeps and then retries the whole recovery queue.
                inRecovery = true;
            }

            while (!_worker.CancellationPending)
            {
                if (inRecovery)
                {
                    Log.Info("Going into sleep before we retry");
                    // Cancellation is checked only after the full ten minutes, so the worker can
                    // keep running that long after Stop.
                    Thread.Sleep(TimeSpan.FromMinutes(10));
                    if (_worker.CancellationPending)
                        break;
                    Log.Info("Waking up, trying to process recovery queue items");
                    _middleManRxRecovery.Reset();
                    try
                    {
                        while (!_worker.CancellationPending)
                        {
                            IMiddleManRxMessage message = _middleManRxRecovery.GetNext();
                            if (message == null)
                                break;

                            ProcessMsmqItem(message);
                        }

                        Log.Info("Going out of sleep mode ...");
                        // Cleared only when the recovery queue drains without an exception;
                        // otherwise inRecovery stays true and the next pass sleeps again.
                        inRecovery = false;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Exception while processing recovery: {0}", ex);
                    }
                }
                
                if (!inRecovery && !_worker.CancellationPending)
                {
                    try
                    {
                        // Takes one message per pass; a null result ends the worker loop rather
                        // than retrying.
                        IMiddleManRxMessage message = _middleManRx.StartWaitOnQueue();
                        if (message == null)
                            break;

                        ProcessMsmqItem(message);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Exception: {0}", ex);
                        // Any failure, including one rethrown from ProcessMsmqItem, stops
                        // main-queue reads until the recovery queue has been drained.
                        inRecovery = true;
                    }
                }

            }
        }

        /// <summary>
        /// Handles one message between ReceiveTransBegin and either ReceiveTransCommit or
        /// ReceiveTransAbort; processing failures are rethrown to the worker loop.
        /// </summary>
        private void ProcessMsmqItem(IMiddleManRxMessage msg)
        {
            Log.Info("==========================================================");

            // Checked before every message, so configuration changes take effect without a
            // restart.
            if (_rch.IsConfigurationChanged())
            {
                Log.Info("Configuration changed, reloading config ...");
                _reportingActivity.LoadConfiguration();
            }

            Log.Info("Getting message from queue");
            msg.ReceiveTransBegin();

            // When disabled, the message is still committed below, so it leaves the queue without
            // being processed.
            if (_reportingActivity.Enabled)
            {
                var propBag = msg as IMiddleManPropertyBagEnum;
                var item = new Item(propBag);
                foreach (var key in item.Properties.Keys)
                {
                    var value = item.Properties[key];
                    Log.Info("PROP => [{0}] = '{1}' ({2})", key, value, value.GetType());
                }

                try
                {
                    _reportingActivity.ProcessItem(item);
                }
                catch (Exception)
                {
                    Log.Info("Something awful happened, submitting message to failure queue ...");

                    // Copies the Item's properties back onto the message under their string keys
                    // before aborting with FAIL_UNEXPECTED.
                    var propertyBag = (IMiddleManPropertyBag)msg;
                    foreach (var key in item.Properties.Keys)
                    {
                        object value = item.Properties[key];
                        propertyBag.Write(key.ToString(), ref value);
                    }

                    msg.ReceiveTransAbort(MIDDLEMAN_SEND_REASON.FAIL_UNEXPECTED);
                    // Rethrown so the worker enters recovery mode; the commit below is skipped.
                    throw;
                }
            }

            Log.Info("Removing message from queue");
            msg.ReceiveTransCommit();
        }

        #endregion


        #region IServicePlugin implementation

        public bool Init(IServiceHost host)
        {
            Log.Info("*****************************************************");
            Log.Debug("ReportingActivityServicePlugin::Init >>");

            _host = host;
            _settingsdir = host.GetConfigDir();

            // Applies remoting settings from the app domain's configuration file.
            RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);

            _reportingActivity = new ReportingActivity();
            _reportingActivity.Init();

            Log.Debug("ReportingActivityServicePlugin::Init <<");

            return true;
        }

        public bool Start()
        {
            Log.Debug("ReportingActivityServicePlugin::Start >>");

            Log.Info("Initializing MiddleMan ...");
            // Both readers must open before the worker starts; on failure Start returns false and
            // the worker is never launched.
            if (!MiddleManHelper.InitializeReader(out _middleManRx, out _middleManRxRecovery))
            {
                Log.Error("Failed to initialize MiddleMan");
                return false;
            }

            // Start
            _worker.RunWorkerAsync();

            Log.Debug("ReportingActivityServicePlugin::Start <<");

            return true;
        }

        public void Stop()
        {
            Log.Debug("ReportingActivityServicePlugin::Stop >>");

            // Stop
            _middleManRx.StopWaitOnQueue();
            // CancelAsync only sets CancellationPending; the worker sees it at its next loop
            // check, and Stop returns without waiting.
            _worker.CancelAsync();

            Log.Debug("ReportingActivityServicePlugin::Stop <<");
        }

        public string GetPluginName()
        {
            return "ReportingActivity";
        }

        #endregion
    }
}
