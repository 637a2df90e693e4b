/*
 * Keeps this node's filtering and settings modules in step with a master node in a multi-node
 * setup, running as a service plugin. Init reads the centralization settings through a remoting
 * helper that is created once and cached, and stores the mode (Off, Master or Slave), port and
 * sync flags in static fields. Start then opens a certificate-secured net.tcp WCF host for
 * SynchronizedConfiguration when the mode isn't Off, and starts a polling timer. Each tick checks
 * the settings' last-modified stamp and applies mode and port changes by closing and rebuilding
 * the host, and it also rebuilds a faulted host. The tick then either starts a one-off background
 * first-time sync or, on a slave, pulls modules whose sync flag just turned on. The static
 * transfer monitor and its FirstTimeSyncReady flag tie these paths together and are shared with
 * the transfer object.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlTypes;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.Threading;
using System.Xml;
using ZalriNia.ControlLists;
using ZalriNia.Logger;
using ZalriNia.Utilities.WCF;
using MEC;
using MEC.Configuration.Base;
using ML.Svc;

namespace ZalriNia.CentralizedConfiguration
{
    /// <summary>
    /// These attributes ask WCF for one shared instance that takes concurrent calls, but the host
    /// built in SetupServiceHost serves SynchronizedConfiguration, not this class. Deriving from
    /// MarshalByRefObject lets remoting hand callers in other application domains a reference to
    /// this object rather than a copy.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class CentralizedConfiguration : MarshalByRefObject, IServicePlugin
    {
        /// <summary>
        /// Static so the static sync methods and the instance plugin methods write to the same
        /// named log.
        /// </summary>
        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.CentralizedConfiguration");

        /// <summary>
        /// Holds the WCF host for SynchronizedConfiguration. It stays null while multi-node is Off,
        /// and CheckServiceStatus sets it back to null after closing it on a switch to Off, so that
        /// the switch there knows a new host must be built.
        /// </summary>
        private ServiceHost _serviceHost = null;
        /// <summary>
        /// Starts true when the type loads and is set back to true when the host faults or when the
        /// mode leaves Off. The timer handler starts RunFirstTimeSynchronization and clears the
        /// flag, but only once the database mode reads as something other than Off.
        /// </summary>
        public static bool _firstTimeInitialize = true;
        /// <summary>
        /// Holds the last-modified stamp of the settings last applied, and CheckServiceStatus
        /// treats any inequality with the database value as a change. As a nullable value, two
        /// nulls compare equal, so a missing stamp on both sides counts as unchanged.
        /// </summary>
        private DateTime? _currentLastModified = null;
        /// <summary>
        /// Filled on first use by the RemotingHelper property and reused after that.
        /// </summary>
        private IRemotingHelper _remotingHelper = null;
        /// <summary>
        /// Holds the sync flags from the last applied settings. The timer handler copies this
        /// reference before CheckServiceStatus replaces it, so that CheckForModuleChanges can
        /// compare the old and new flags.
        /// </summary>
        private static ConfigurationSyncObj _currentSyncConfig = null;
        /// <summary>
        /// Only one monitor instance exists. The transfer object below receives it in its
        /// constructor, this class edits its slave list and FirstTimeSyncReady flag, and TrxMonitor
        /// exposes it to other code.
        /// </summary>
        static CTransfersMonitor _trxMonitor = new CTransfersMonitor();
        /// <summary>
        /// Created when the type loads, around the shared monitor. Start calls its Init and Stop
        /// calls its Uninit.
        /// </summary>
        static MultiNodeTransfer _multiNodeTransfer = new MultiNodeTransfer(_trxMonitor);

        /// <summary>
        /// Holds the mode in force. Init sets it, and CheckServiceStatus compares it with the
        /// database mode to detect transitions before overwriting it.
        /// </summary>
        static MultiNodeStatus _currentMultiNodeStatus = MultiNodeStatus.Off;
        /// <summary>
        /// The TCP port the host listens on, parsed from MultiNodeSetup.LocalPort. It is zero until
        /// a parse succeeds.
        /// </summary>
        static int _currentPort;
        /// <summary>
        /// The Mono.Runtime type resolves only when running on Mono. The flag is used to leave out
        /// the metadata endpoint and the audit behavior there.
        /// </summary>
        static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;
        #region IServicePlugin Members

        /// <summary>
        /// Returns the fixed name the plugin host knows this plugin by.
        /// </summary>
        public string GetPluginName()
        {
            return "ZalriNia.CentralizedConfiguration";
        }

        /// <summary>
        /// Must run before Start, which relies on the mode and port read here. It always returns
        /// true: any failure is logged, and the fields keep whatever was stored before the throw.
        /// </summary>
        public bool Init(IServiceHost host)
        {
            _log.Info("*****************************************************");
            _log.Info(">> Init");
            try
            {
                // Loads remoting channels from the application's config file only when none are
                // registered yet. This way a process that has already set up remoting isn't
                // configured a second time by this plugin.
                if (ChannelServices.RegisteredChannels.Length == 0)
                {
                    _log.Info("Loading remoting configuration... ");
                    RemotingConfiguration.Configure(
                                AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
                    _log.Info("Loading remoting configuration... done");
                }
                // Stored as the baseline, so the first timer tick reports no change unless the
                // settings are edited after this point.
                _currentLastModified = RemotingHelper.GetCentralizationLastModified();

                CentralizationObj centralizationSettings = RemotingHelper.GetCentralizationSettings();
                _currentSyncConfig = centralizationSettings.ConfigurationSync;
                _currentMultiNodeStatus = centralizationSettings.MultiNodeSetup.Status;
                // Int32.Parse throws on a non-numeric port. The catch below logs it, and the
                // status and sync flags stored just above are kept. The port stays at its previous
                // value, which is zero on the first load.
                _currentPort = Int32.Parse(centralizationSettings.MultiNodeSetup.LocalPort);

                // Cleared until a first-time sync finishes; RunFirstTimeSynchronization sets it
                // back to true when it ends.
                _trxMonitor.FirstTimeSyncReady = false;

                // A master checks the configured host names against its slave list. The settings
                // are fetched again for this call rather than reusing the object read above.
                if (_currentMultiNodeStatus == MultiNodeStatus.Master)
                {
                    //check multinode subscribers
                    _trxMonitor.CheckSlaves(RemotingHelper.GetCentralizationSettings().MultiNodeSetup.HostNames);
                }
                else if (_currentMultiNodeStatus == MultiNodeStatus.Slave)
                {
                    // A slave records its own machine name in the monitor.
                    _trxMonitor.AddSlave(Environment.MachineName);
                }
            }
            catch(Exception ex)
            {
                _log.Error("Error while initializing. Error Message: {0}", ex.Message);
                _log.Error("Full Error Details: {0}", ex);
            }
            _log.Info("<< Init");

            // Reports success even after a logged failure, so the plugin host goes on to call
            // Start.
            return true;
        }

        /// <summary>
        /// Builds, but doesn't open, a new host on tcpPort, replacing any previous host.
        /// StartServiceHost must be called afterwards to open it, and every caller in this class
        /// pairs the two in that order.
        /// </summary>
        private void SetupServiceHost(int tcpPort)
        {
            _log.Info(">> SetupServiceHost() ");

            // An old host that isn't already closed is shut first so that its port is released. A
            // faulted host is aborted, because Close on a faulted WCF communication object throws;
            // a host in any other state is closed gracefully.
            if (_serviceHost != null && _serviceHost.State != CommunicationState.Closed)
            {
                if (_serviceHost.State == CommunicationState.Faulted)
                    _serviceHost.Abort();
                else
                    _serviceHost.Close();
            }

            _serviceHost = new ServiceHost(typeof(SynchronizedConfiguration));

            // Set up service behavior to publish meta-data
            ServiceMetadataBehavior smb = _serviceHost.Description.Behaviors.Find<ServiceMetadataBehavior>();
            // Each behavior is looked up first and added only when missing, so the description
            // holds at most one behavior of each type. The same find-or-add pattern follows for
            // credentials and debug settings.
            if (smb == null)
            {
                smb = new ServiceMetadataBehavior();
                _serviceHost.Description.Behaviors.Add(smb);
            }

            // Security
            ServiceCredentials serviceCredentials = _serviceHost.Description.Behaviors.Find<ServiceCredentials>();
            if (serviceCredentials == null)
            {
                serviceCredentials = new ServiceCredentials();
                _serviceHost.Description.Behaviors.Add(serviceCredentials);
            }
            serviceCredentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.PeerOrChainTrust;
            serviceCredentials.ClientCertificate.Authentication.TrustedStoreLocation = StoreLocation.LocalMachine;

            // Include exception details in faults
            ServiceDebugBehavior behavior = _serviceHost.Description.Behaviors.Find<ServiceDebugBehavior>();
            if (behavior == null)
            {
                behavior = new ServiceDebugBehavior();
                _serviceHost.Description.Behaviors.Add(behavior);
            }
            behavior.IncludeExceptionDetailInFaults = true;

            _log.Info("tcpPort - {0}", tcpPort);

            // A TCP binding with transport-level security authenticated by client certificates,
            // and streamed transfer. Its size quotas and timeouts are raised to their type
            // maximums.
            var netTcpBinding = new NetTcpBinding
            {
                Security = new NetTcpSecurity
                {
                    Mode = SecurityMode.Transport,
                    Transport = new TcpTransportSecurity { ClientCredentialType = TcpClientCredentialType.Certificate }
                },
                // Enable streaming
                TransferMode = TransferMode.Streamed,
                // Max message size
                MaxReceivedMessageSize = long.MaxValue,
                MaxBufferSize = int.MaxValue,
                MaxBufferPoolSize = long.MaxValue,
                ReaderQuotas = new XmlDictionaryReaderQuotas
                {
                    MaxDepth = int.MaxValue,
                    MaxArrayLength = int.MaxValue,
                    MaxStringContentLength = int.MaxValue
                },
                SendTimeout = TimeSpan.MaxValue,
                ReceiveTimeout = TimeSpan.MaxValue
            };

            ServiceEndpoint se = _serviceHost.AddServiceEndpoint(typeof(ISynchronizedConfiguration), netTcpBinding, new Uri(string.Format("net.tcp://localhost:{0}/Configuration", tcpPort)));
			
            // These audit settings are prepared here but only attached near the end, after any
            // audit behavior already in the description has been removed.
            ServiceSecurityAuditBehavior newAudit = new ServiceSecurityAuditBehavior();
            newAudit.AuditLogLocation = System.ServiceModel.AuditLogLocation.Application;
            newAudit.MessageAuthenticationAuditLevel = System.ServiceModel.AuditLevel.Failure;
            newAudit.ServiceAuthorizationAuditLevel = System.ServiceModel.AuditLevel.Failure;
            newAudit.SuppressAuditFailure = false;

            //enable meta data exchange (Mono cannot share the service's port with it)
            if (!IsMono)
                _serviceHost.AddServiceEndpoint("IMetadataExchange",
                                                MetadataExchangeBindings.CreateMexTcpBinding(),
                                                string.Format("net.tcp://localhost:{0}/Configuration/mex", tcpPort)
                                                );

            // The service certificate: the newest LANDETROZalriNia certificate with its private key
            try
            {
                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                // The search runs on the machine's personal store by subject name with validOnly
                // set to false, so certificates are returned whether or not they currently
                // validate.
                var found = store.Certificates.Find(X509FindType.FindBySubjectName, "LANDETROZalriNia", false);
                // Only matches that have a private key qualify, and the one with the latest
                // NotBefore wins. For example, two matches valid from an earlier and a later date
                // give the later one; no match gives null.
                X509Certificate2 serverCert = found.Cast<X509Certificate2>()
                    .Where(c => c != null && c.HasPrivateKey)
                    .OrderByDescending(c => c.NotBefore)
                    .FirstOrDefault();
                // The store is opened here only to choose a certificate. SetCertificate below does
                // its own lookup by store location, store name and find value.
                store.Close();

                // Binding by thumbprint makes the host use exactly the chosen certificate even
                // when several certificates share the subject name.
                if (serverCert != null)
                {
                    _log.Info("Selected service certificate thumbprint: {0}", serverCert.Thumbprint);
                    _serviceHost.Credentials.ServiceCertificate.SetCertificate(
                        StoreLocation.LocalMachine,
                        StoreName.My,
                        X509FindType.FindByThumbprint,
                        serverCert.Thumbprint);
                }
                else
                {
                    // With no match that has a private key, the host falls back to a lookup by
                    // subject name alone, and SetCertificate decides which match it takes.
                    _log.Warn("No suitable 'LANDETROZalriNia' certificate with private key found; falling back to subject-name selection.");
                    _serviceHost.Credentials.ServiceCertificate.SetCertificate(
                        StoreLocation.LocalMachine,
                        StoreName.My,
                        X509FindType.FindBySubjectName,
                        "LANDETROZalriNia");
                }
            }
            catch (Exception ex)
            {
                // Reached when opening or reading the store fails, or when either SetCertificate
                // call above throws. It repeats the subject-name lookup, and an exception from
                // that call leaves this method and reaches the caller.
                _log.Error("Failed selecting service certificate by thumbprint. Falling back to subject-name. Error: {0}", ex);
                _serviceHost.Credentials.ServiceCertificate.SetCertificate(
                    StoreLocation.LocalMachine,
                    StoreName.My,
                    X509FindType.FindBySubjectName,
                    "LANDETROZalriNia");
            }

            _serviceHost.Credentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
            _serviceHost.Credentials.ClientCertificate.Authentication.RevocationMode = X509RevocationMode.NoCheck;

            // Removing and then adding leaves a single audit behavior, even if configuration
            // supplied one. On Mono the existing one is removed and none is added.
            _serviceHost.Description.Behaviors.Remove<ServiceSecurityAuditBehavior>();
            if (!IsMono) // Mono has no security auditing
                _serviceHost.Description.Behaviors.Add(newAudit);

            // These lifecycle handlers only log. A faulted host is rebuilt by the timer handler,
            // not by the Faulted handler below.
            _serviceHost.Opening += (sender, eventArgs) =>
            {
                _log.Info("Opening Connection ...");
            };

            _serviceHost.Opened += (sender, eventArgs) =>
            {
                _log.Info("Opened Connection ...");
            };

            _serviceHost.Closing += (sender, eventArgs) =>
            {
                _log.Info("Closing connection ...");
            };

            _serviceHost.Closed += (sender, eventArgs) =>
            {
                _log.Info("Closed connection ...");
            };

            _serviceHost.Faulted += (sender, eventArgs) =>
            {
                _log.Error("Fault detected on WCF host");
            };

            _log.Info("<< SetupServiceHost() ");
        }

        /// <summary>
        /// Expects Init to have run already. When the mode is Off, no host is built here; a later
        /// switch to Master or Slave is picked up by the timer through CheckServiceStatus.
        /// </summary>
        public bool Start()
        {
            _log.Info(">> Start");

            // Initialises the transfer object before any host opens, and Stop reverses this with
            // Uninit.
            _multiNodeTransfer.Init();

            if (_currentMultiNodeStatus != MultiNodeStatus.Off)
            {
                SetupServiceHost(_currentPort);
                StartServiceHost();
            }

            // System.Timers.Timer takes its interval in milliseconds, so Cfg.ConfigRefreshInterval
            // is used as a value in milliseconds. The timer is kept only as a local, and its
            // Elapsed handler stops and restarts it around each run.
            var serviceStatusTimer = new System.Timers.Timer(Cfg.ConfigRefreshInterval);
            serviceStatusTimer.Elapsed += serviceStatusTimer_Elapsed;
            serviceStatusTimer.Start();
            _log.Info("<< Start");
            return true;
        }

        /// <summary>
        /// Opens the host built by SetupServiceHost. Open throws if the port is already in use or
        /// the endpoint can't be set up, and that exception goes to the caller.
        /// </summary>
        private void StartServiceHost()
        {
            _log.Info("Starting service host");
            _serviceHost.Open();

            if (_currentMultiNodeStatus == MultiNodeStatus.Master)
            {
                _log.Info("Setting up timestamps for master node ...");
                // On a master, every module's timestamp is set to the current time. SqlDateTime
                // rounds that value to SQL Server datetime precision, which is about 3
                // milliseconds.
                _multiNodeTransfer.ResetModuleTimestamps(new SqlDateTime(DateTime.Now));
                // Cleared again so that readiness waits for a new first-time sync after the
                // master's timestamps change.
                _trxMonitor.FirstTimeSyncReady = false;
            }
        }

        //This method constantly checks the status of the service i.e. it checks if it has been updated in the DB
        void serviceStatusTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            ((System.Timers.Timer)sender).Stop();

            // The timer is stopped on entry and restarted after the catch. This way a slow run,
            // such as a host rebuild or a remote settings fetch, never overlaps the next tick, and
            // the timer still restarts after any exception.
            try
            {
                // Captured before CheckServiceStatus replaces _currentSyncConfig, because
                // afterwards only the new flags would be reachable.
                ConfigurationSyncObj previousConfigurationSync = _currentSyncConfig;
                // May close the host and set it to null, open a new host, or change the port. Its
                // result is true only when the settings' stamp has moved.
                bool statusModified = CheckServiceStatus();

                // A null host means multi-node is Off: either it never started, or
                // CheckServiceStatus closed it. In that case this tick does no sync work.
                if (_serviceHost != null)
                {
                    // A faulted host is rebuilt on the same port. The first-time flag is set so
                    // that a full sync runs again in the block below, in the same tick.
                    if (_serviceHost.State == CommunicationState.Faulted)
                    {
                        _log.Info("Service is faulted, reinitializing...");
                        _firstTimeInitialize = true;

                        SetupServiceHost(_currentPort);
                        StartServiceHost();
                        _log.Info("Service is faulted, reinitializing...ok");
                    }
                    // The mode here is re-read from the database, not taken from
                    // _currentMultiNodeStatus. While it reads Off, the flag stays set and the
                    // check repeats each tick. When the flag is clear, a slave whose settings
                    // changed this tick compares its old and new sync flags instead.
                    if (_firstTimeInitialize)
                    {
                        //initial sync ..
                        if (RemotingHelper.GetCentralizationSettings().MultiNodeSetup.Status != MultiNodeStatus.Off)
                        {
                            _log.Info("Multinode setup is turned on");
                            _trxMonitor.FirstTimeSyncReady = false;
                            // A plain Thread is a foreground thread by default, so the sync can
                            // keep running past this tick, and the timer is restarted without
                            // waiting for it.
                            Thread syncThread = new Thread(RunFirstTimeSynchronization);
                            syncThread.Start();
                            _firstTimeInitialize = false;
                        }
                    }
                    else if (_currentMultiNodeStatus == MultiNodeStatus.Slave && statusModified)
                    {
                        //any change in module ??
                        CheckForModuleChanges(previousConfigurationSync, _currentSyncConfig);
                    }
                    }
                }
            catch (Exception ex)
            {
                // Any failure, including one from a host rebuild, is only logged, and the timer
                // still restarts below.
                _log.Error("Exception in serviceStatusTimer_Elapsed: {0}", ex);
            }

            ((System.Timers.Timer)sender).Start();
        }

        /// <summary>
        /// Releases the transfer object and then closes the host if one exists. While multi-node is
        /// Off the host is null, so only the transfer object is released.
        /// </summary>
        public void Stop()
        {
            _log.Info(">> Stop");
            _multiNodeTransfer.Uninit();

            if (_serviceHost != null)
            {
                _serviceHost.Close();
            }
            _log.Info("<< Stop");
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Lazily obtains the remoting helper through RemotingActivator on first use and caches it
        /// in _remotingHelper. Every later call returns the cached object.
        /// </summary>
        public IRemotingHelper RemotingHelper
        {
            get
            {
                if (_remotingHelper != null)
                {
                    return _remotingHelper;
                }
                var ra = new RemotingActivator();
                _remotingHelper = (IRemotingHelper)ra.GetObject(typeof(IRemotingHelper));
                return _remotingHelper;
            }
        }

        /// <summary>
        /// Exposes the single static monitor outside this class, including its slave list and
        /// FirstTimeSyncReady flag.
        /// </summary>
        public static CTransfersMonitor TrxMonitor
        {
            get { return _trxMonitor; }
        }
        //This method checks with the DB to see if the centralization settings were updated. If yes, it applies
        //the new settings.
        private bool CheckServiceStatus()
        {
            // Returns false when the stamp is unchanged or can't be read. It returns true when the
            // stamp changed, including when applying the new settings then throws.
            DateTime? lastModified;
            try
            {
                lastModified = RemotingHelper.GetCentralizationLastModified();
                // Any difference in the stamp counts as a change, whether it moved forward or
                // back, or became null or non-null.
                if (lastModified == _currentLastModified)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to check service status: {0}", ex);
                return false;
            }
            _log.Info(">> CheckServiceStatus() - settings modified");
            try
            {
                // The stamp is recorded before the new settings are applied, so the next tick
                // compares against this value even if applying below throws.
                _currentLastModified = lastModified;

                CentralizationObj centralizationSettings = RemotingHelper.GetCentralizationSettings();

                // Only the move from Off to an active mode asks for a new first-time sync. For
                // example, Off changing to Slave sets the flag, while Master changing to Slave
                // doesn't.
                if (_currentMultiNodeStatus == MultiNodeStatus.Off &&
                    _currentMultiNodeStatus != centralizationSettings.MultiNodeSetup.Status)
                {
                    _firstTimeInitialize = true;
                }

                // Moving from an active mode to Off clears the slave list and readiness, and
                // resets module timestamps with no argument.
                if (centralizationSettings.MultiNodeSetup.Status == MultiNodeStatus.Off
                    && _currentMultiNodeStatus != MultiNodeStatus.Off)
                {
                    _trxMonitor.RemoveAllSlaves();
                    _trxMonitor.FirstTimeSyncReady = false;

                    // The mode is stored here because the early return below skips the assignments
                    // at the end of the method. On that path the stored sync flags stay as they
                    // were.
                    _currentMultiNodeStatus = centralizationSettings.MultiNodeSetup.Status;

                    _log.Info("Resetting module timestamps...Success = [{0}]", _multiNodeTransfer.ResetModuleTimestamps());

                    // The host is closed and set to null only if it isn't already closed or
                    // closing. Otherwise the code falls through, Off matches no case in the
                    // switch, and the fields at the end are updated.
                    if (_serviceHost.State != CommunicationState.Closed && _serviceHost.State != CommunicationState.Closing)
                    {
                        _log.Info("Service is closing...");

                        _serviceHost.Close();
                        _serviceHost = null;

                        _log.Info("Service is closing...ok");
                        _log.Info("<< CheckServiceStatus()");
                        return true;
                    }
                }

                // Becoming master from any other mode sets every module timestamp to now and
                // clears readiness, as StartServiceHost does when a master host opens.
                if (centralizationSettings.MultiNodeSetup.Status == MultiNodeStatus.Master
                    && _currentMultiNodeStatus != MultiNodeStatus.Master)
                {
                    _log.Info("Setting up timestamps for master node ...");
                    _multiNodeTransfer.ResetModuleTimestamps(new SqlDateTime(DateTime.Now));
                    _trxMonitor.FirstTimeSyncReady = false;
                }

                // Only Master and Slave have work here; Off matches no case and falls through to
                // the updates below.
                switch (centralizationSettings.MultiNodeSetup.Status)
                {
                    case MultiNodeStatus.Master:
                    case MultiNodeStatus.Slave:

                        // Both roles check the configured host names against the monitor's slave
                        // list.
                        _trxMonitor.CheckSlaves(centralizationSettings.MultiNodeSetup.HostNames);

                        // A null host means the previous mode was Off. The port comes from the
                        // settings when it parses, and otherwise the last known port is kept,
                        // which is zero if none has ever parsed.
                        if (_serviceHost == null)
                        {
                            int newPort;
                            if (Int32.TryParse(centralizationSettings.MultiNodeSetup.LocalPort, out newPort))
                                _currentPort = newPort;
                            SetupServiceHost(_currentPort);
                            StartServiceHost();
                        }
                        else
                        {
                            //check port change. reset service host
                            int Port;
                            // The host is restarted only for a numeric port that differs from the
                            // current one. For example, a current port of 8000 and a configured
                            // "8001" close the host and reopen it on 8001, while "8000" leaves it
                            // running.
                            if (Int32.TryParse(centralizationSettings.MultiNodeSetup.LocalPort, out Port))
                            {
                                if (_currentPort != Port)
                                {
                                    _log.Info("MultiNodeSetup Port have been updated, reinitializing...");
                                    _currentPort = Int32.Parse(centralizationSettings.MultiNodeSetup.LocalPort);
                                    _serviceHost.Close();
                                    SetupServiceHost(_currentPort);
                                    StartServiceHost();
                                    _log.Info("MultiNodeSetup have been updated, reinitializing...ok");
                                }
                            }
                            else
                            {
                                // A non-numeric port leaves the running host on its old port.
                                _log.Info("Non integer port number found in configuration");
                            }
                        }
                        break;
                }

                // Stores the applied stamp, sync flags and mode; the next call compares against
                // these.
                _currentLastModified = lastModified;
                _currentSyncConfig = centralizationSettings.ConfigurationSync;
                _currentMultiNodeStatus = centralizationSettings.MultiNodeSetup.Status;
                _log.Info("MultiNode.Status = {0}", _currentMultiNodeStatus);
            }
            catch (Exception ex)
            {
                _log.Error("CentralizedQuarantinePlugin::Could not start/stop the host - {0}", ex);
            }
            _log.Info("<< CheckServiceStatus()");
            return true;
        }

        /// <summary>
        /// Acts only on flags that went from false to true between the two snapshots; a flag that
        /// turned off or stayed the same triggers nothing. For modules that move both ways, it
        /// downloads from the master first and then sends local data, which is the reverse of the
        /// order used in RunFirstTimeSynchronization.
        /// </summary>
        private static void CheckForModuleChanges(
            ConfigurationSyncObj previousConfigurationSync, ConfigurationSyncObj currentConfig)
        {
            // A new SynchronizedConfiguration instance is created for each call and carries out
            // every transfer below.
            var syncConfig = new SynchronizedConfiguration();

            string machineName = Environment.MachineName.ToLowerInvariant();
            // For example, IsAdvancedFilteringEnabled false before and true now first pulls
            // Advanced Content Filtering from the master and then sends the local copy. True
            // before and true now does nothing.
            if (previousConfigurationSync.IsAdvancedFilteringEnabled == false
                && currentConfig.IsAdvancedFilteringEnabled)
            {
                _log.Info("Retrieving Advanced Content Filtering from master server...");
                syncConfig.InitializeAdvancedFilteringDownload();

                _log.Info("Sending local Advanced Content Filtering to master server...");
                syncConfig.SendAdvancedFilteringToMaster();
            }

            if (previousConfigurationSync.IsAttachmentFilteringEnabled == false
                && currentConfig.IsAttachmentFilteringEnabled)
            {
                _log.Info("Retrieving Attachment Filtering from master server...");
                syncConfig.InitializeAttachmentFilteringDownload();

                _log.Info("Sending local Attachment Filtering to master server...");
                syncConfig.SendAttachmentFilteringToMaster();
            }

            if (previousConfigurationSync.IsAutoWhitelistEnabled == false
                && currentConfig.IsAutoWhitelistEnabled)
            {
                _log.Info("Retrieving local auto whitelist from master server...");
                syncConfig.InitializeAutoWhitelistDownload();

                _log.Info("Sending local auto whitelist to master server...");
                syncConfig.SendAutoWhitelistToMaster();
            }

            if (previousConfigurationSync.IsDecompressionEnabled == false
                && currentConfig.IsDecompressionEnabled)
            {
                _log.Info("Retrieving Decompression Engine from master server...");
                syncConfig.InitializeDecompressionEngineDownload();

                _log.Info("Sending local Decompression Engine to master server...");
                syncConfig.SendDecompressionEngineToMaster();
            }

            if (previousConfigurationSync.IsGlobalBLEnabled == false
                && currentConfig.IsGlobalBLEnabled)
            {
                _log.Info("Retrieving global blacklist from master server...");
                syncConfig.InitializeGlobalBlacklistDownload();

                _log.Info("Sending local global blacklist to master server...");
                syncConfig.SendGlobalBlacklistToMaster();
            }

            if (previousConfigurationSync.IsGlobalWLEnabled == false
                && currentConfig.IsGlobalWLEnabled)
            {
                _log.Info("Retrieving global whitelist from master server...");
                syncConfig.InitializeGlobalWhitelistDownload();

                _log.Info("Sending local global whitelist to master server...");
                syncConfig.SendGlobalWhitelistToMaster();
            }

            if (previousConfigurationSync.IsKeywordFilteringEnabled == false
                && currentConfig.IsKeywordFilteringEnabled)
            {
                _log.Info("Retrieving Keyword Filtering from master server...");
                syncConfig.InitializeKeywordFilteringDownload();

                _log.Info("Sending local Keyword Filtering to master server...");
                syncConfig.SendKeywordFilteringToMaster();
            }

            // A single personal flag covers both personal lists, each downloaded and then sent in
            // turn.
            if (previousConfigurationSync.IsPersonalWLBLEnabled == false
                && currentConfig.IsPersonalWLBLEnabled)
            {
                _log.Info("Retrieving personal whitelist from master server...");
                syncConfig.InitializePersonalWhitelistDownload();

                _log.Info("Sending local personal whitelist to master server...");
                syncConfig.SendPersonalWhitelistToMaster();

                _log.Info("Retrieving personal blacklist from master server...");
                syncConfig.InitializePersonalBlacklistDownload();

                _log.Info("Sending local personal blacklist to master server...");
                syncConfig.SendPersonalBlacklistToMaster();
            }

            // Templates are only downloaded; nothing is sent to the master.
            if (previousConfigurationSync.IsTemplatesEnabled == false
                && currentConfig.IsTemplatesEnabled)
            {
                _log.Info("Retrieving Templates from master server...");
                syncConfig.InitializeTemplateManagerDownload();
            }

            // The general settings flag pulls four groups, general settings, auto update, plugin
            // groups and antispam, and sends none of them.
            if (previousConfigurationSync.IsGeneralSettingsEnabled == false
                && currentConfig.IsGeneralSettingsEnabled)
            {
                _log.Info("Retrieving General Settings from master server...");
                syncConfig.InitializeGeneralSettingsDownload();

                _log.Info("Retrieving Auto Update from master server...");
                syncConfig.InitializeAutoupdateDownload();

                _log.Info("Retrieving Plugin Group settings from master server...");
                syncConfig.InitializePluginGroupDownload();

                _log.Info("Retrieving Antispam settings from master server...");
                syncConfig.InitializeAntispamDownload();
            }

            // The antivirus flag only downloads the three virus scan modules.
            if (previousConfigurationSync.IsAvConfigurationEnabled == false
                && currentConfig.IsAvConfigurationEnabled)
            {
                _log.Info("Retrieving virus scan list from master server...");
                syncConfig.InitializeVirusScanListDownload();

                _log.Info("Retrieving virus scan from master server...");
                syncConfig.InitializeVirusScanDownload();

                _log.Info("Retrieving virus scan list priority from master server...");
                syncConfig.InitializeVirusScanListPriorityDownload();
            }

            if (previousConfigurationSync.IsPerimeterSmtpServersEnabled == false
                && currentConfig.IsPerimeterSmtpServersEnabled)
            {
                _log.Info("Retrieving perimeter Smtp servers from master server...");
                syncConfig.InitializePerimeterSMTPDownload();

                _log.Info("Sending local perimeter Smtp servers to master server...");
                syncConfig.SendPerimeterSMTPToMaster();
            }

            if (previousConfigurationSync.IsLocalDomainsEnabled == false
                && currentConfig.IsLocalDomainsEnabled)
            {
                _log.Info("Retrieving Local Domains from master server...");
                syncConfig.InitializeLocalDomainRuleDownload();

                _log.Info("Sending Local Domains to master server...");
                syncConfig.SendLocalDomainRuleToMaster();
            }

            // This flag gates two blocks: this one moves the html sanitizer settings in both
            // directions, and the one at the end only downloads the trojan and email exploit
            // modules.
            if (previousConfigurationSync.IsAdvancedEmailSecuritySettingsEnabled == false && currentConfig.IsAdvancedEmailSecuritySettingsEnabled)
            {
                _log.Info("Retrieving html sanitizer settings from master server...");
                syncConfig.InitializeHtmlSanitizerDownload();

                _log.Info("Sending local html sanitizer settings to master server...");
                syncConfig.SendLocalHtmlSanitizerToMaster();
            }

            // Access control rules are downloaded and then sent, like the other two-way modules.
            if (previousConfigurationSync.IsAccessControlEnabled == false
                    && currentConfig.IsAccessControlEnabled)
            {
                _log.Info("Retrieving access control rules from master server...");
                syncConfig.InitializeAccessControlRuleDownload();

                _log.Info("Sending access control rules to master server...");
                syncConfig.SendAccessControlRuleToMaster();
            }

            // Same flag as the html sanitizer block above, so both blocks run on the same
            // transition.
            if (previousConfigurationSync.IsAdvancedEmailSecuritySettingsEnabled == false
                && currentConfig.IsAdvancedEmailSecuritySettingsEnabled)
            {
                //download SBS Trojan
                _log.Info("Retrieving Trojan from master server...");
                syncConfig.InitializeTrojanDownload();

                //download Email Exploits
                _log.Info("Retrieving Email Exploit from master server...");
                syncConfig.InitializeEmailExploitDownload();

                _log.Info("Retrieving Email Exploit List from master server...");
                syncConfig.InitializeEmailExploitListDownload();
            }
        }

        /// <summary>
        /// Runs on its own thread, started by the timer handler. FirstTimeSyncReady is false while
        /// it runs and is set to true at the end even when it fails, so readiness means the attempt
        /// finished, not that every module synced.
        /// </summary>
        private static void RunFirstTimeSynchronization()
        {
            _log.Info(">> RunFirstTimeSynchronization()");
            _trxMonitor.FirstTimeSyncReady = false;

            try
            {
                string machineName = Environment.MachineName;

                // The master node's name and ports come from CHelper, not from the settings cached
                // in this class.
                MultiNodeSetupObj multiNodeSetup = CHelper.GetMasterServer().MultiNodeSetup;

                // On the master itself nothing is exchanged, and the method goes straight to
                // marking the sync ready.
                if (!CHelper.IsServerNameEqualToMachineName(machineName, multiNodeSetup.MasterServer))
                {
                    var syncConfig = new SynchronizedConfiguration();
                    // Convert.ToInt32 throws on a non-numeric RemotePort. The catch at the end
                    // logs that, no module is synced, and readiness is still set.
                    var channelFactory = CHelper.BuildChannelFactory(multiNodeSetup.MasterServer, Convert.ToInt32(multiNodeSetup.RemotePort));
                    // Disposing the client channel at the end of the using block releases the
                    // connection. The proxy is used here only to read the master's module
                    // timestamps, while sends and downloads go through syncConfig.
                    using (WcfClientChannel<ISynchronizedConfiguration> proxy = channelFactory.GetClientChannel())
                    {
                        ISynchronizedConfiguration obj = proxy.Channel;
                        // Timestamps are logged with millisecond precision, local first and then
                        // the master's. The master's timestamp is fetched once for the log line
                        // and again for the comparison below.
                        _log.Info("Global Whitelist - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.GlobalWhiteList).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Global Whitelist - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.GlobalWhiteList).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        // Every module follows this pattern: any state other than
                        // MasterSynchronized means local data is sent to the master and then the
                        // master's copy is downloaded. MasterSynchronized skips the module.
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.GlobalWhiteList, obj.GetModuleTimestamp(Module.GlobalWhiteList)))
                        {
                            _log.Info("Sending local global whitelist to master server...");
                            syncConfig.SendGlobalWhitelistToMaster();

                            _log.Info("Retrieving global whitelist from master server...");
                            syncConfig.InitializeGlobalWhitelistDownload();
                        }
                        else
                        {
                            _log.Info("Global Whitelist is up-to-date...no need for synch'ing");
                        }

                        _log.Info("Global Blacklist - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.GlobalBlackList).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Global Blacklist - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.GlobalBlackList).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.GlobalBlackList, obj.GetModuleTimestamp(Module.GlobalBlackList)))
                        {
                            _log.Info("Sending local global blacklist to master server...");
                            syncConfig.SendGlobalBlacklistToMaster();

                            _log.Info("Retrieving global blacklist from master server...");
                            syncConfig.InitializeGlobalBlacklistDownload();
                        }
                        else
                        {
                            _log.Info("Global Blacklist is up-to-date...no need for synch'ing");
                        }

                        // The auto whitelist ignores the master's timestamp and syncs when the
                        // local timestamp's date is at least one calendar day before today. For
                        // example, a stamp from yesterday at 23:59 checked at 00:01 gives Days = 1
                        // and syncs, while a stamp from earlier today gives 0 and skips.
                        if ((DateTime.Today - CHelper.GetCurrentTimeStamp(Module.AutoWhitelist).Date).Days >= 1)
                        {
                            _log.Info("Sending local auto whitelist to master server...");
                            syncConfig.SendAutoWhitelistToMaster();

                            _log.Info("Retrieving local auto whitelist from master server...");
                            syncConfig.InitializeAutoWhitelistDownload();
                        }
                        else
                        {
                            _log.Info("Auto Whitelist is up-to-date...no need for synch'ing");
                        }

                        _log.Info("Personal Whitelist - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.PersonalWhiteList).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Personal Whitelist - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.PersonalWhiteList).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.PersonalWhiteList, obj.GetModuleTimestamp(Module.PersonalWhiteList)))
                        {
                            _log.Info("Sending local personal whitelist to master server...");
                            syncConfig.SendPersonalWhitelistToMaster();

                            _log.Info("Retrieving personal whitelist from master server...");
                            syncConfig.InitializePersonalWhitelistDownload();
                        }
                        else
                        {
                            _log.Info("Personal Whitelist is up-to-date...no need for synch'ing");
                        }

                        _log.Info("Personal Blacklist - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.PersonalBlackList).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Personal Blacklist - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.PersonalBlackList).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.PersonalBlackList, obj.GetModuleTimestamp(Module.PersonalBlackList)))
                        {
                            _log.Info("Sending local personal blacklist to master server...");
                            syncConfig.SendPersonalBlacklistToMaster();

                            _log.Info("Retrieving personal blacklist from master server...");
                            syncConfig.InitializePersonalBlacklistDownload();
                        }
                        else
                        {
                            _log.Info("Personal Blacklist is up-to-date...no need for synch'ing");
                        }

                        _log.Info("Keyword Filtering - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.KeywordFiltering).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Keyword Filtering - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.KeywordFiltering).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.KeywordFiltering, obj.GetModuleTimestamp(Module.KeywordFiltering)))
                        {
                            _log.Info("Sending local Keyword Filtering to master server...");
                            syncConfig.SendKeywordFilteringToMaster();

                            _log.Info("Retrieving Keyword Filtering from master server...");
                            syncConfig.InitializeKeywordFilteringDownload();
                        }
                        else
                        {
                            _log.Info("Keyword Filtering is up-to-date...no need for synch'ing");
                        }

                        _log.Info("Attachment Filtering - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.AttachmentFiltering).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Attachment Filtering - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.AttachmentFiltering).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.AttachmentFiltering, obj.GetModuleTimestamp(Module.AttachmentFiltering)))
                        {
                            _log.Info("Sending local Attachment Filtering to master server...");
                            syncConfig.SendAttachmentFilteringToMaster();

                            _log.Info("Retrieving Attachment Filtering from master server...");
                            syncConfig.InitializeAttachmentFilteringDownload();
                        }
                        else
                        {
                            _log.Info("Attachment Filtering is up-to-date...no need for synch'ing");
                        }

                        _log.Info("Decompression Engine - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.Decompression).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Decompression Engine - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.Decompression).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.Decompression, obj.GetModuleTimestamp(Module.Decompression)))
                        {
                            _log.Info("Sending local Decompression Engine to master server...");
                            syncConfig.SendDecompressionEngineToMaster();

                            _log.Info("Retrieving Decompression Engine from master server...");
                            syncConfig.InitializeDecompressionEngineDownload();
                        }
                        else
                        {
                            _log.Info("Decompression Engine is up-to-date...no need for synch'ing");
                        }


                        _log.Info("Advanced Content Filtering - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.AdvancedFiltering).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Advanced Content Filtering - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.AdvancedFiltering).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.AdvancedFiltering, obj.GetModuleTimestamp(Module.AdvancedFiltering)))
                        {
                            _log.Info("Sending local Advanced Content Filtering to master server...");
                            syncConfig.SendAdvancedFilteringToMaster();

                            _log.Info("Retrieving Advanced Content Filtering from master server...");
                            syncConfig.InitializeAdvancedFilteringDownload();
                        }
                        else
                        {
                            _log.Info("Advanced Content Filtering is up-to-date...no need for synch'ing");
                        }

                        _log.Info("Html Sanitizer - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.HtmlSanitizer).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Html Sanitizer - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.HtmlSanitizer).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.HtmlSanitizer, obj.GetModuleTimestamp(Module.HtmlSanitizer)))
                        {
                            _log.Info("Sending local Html Sanitizer - to master server...");
                            syncConfig.SendLocalHtmlSanitizerToMaster();

                            _log.Info("Html Sanitizer -  from master server...");
                            syncConfig.InitializeHtmlSanitizerDownload();
                        }
                        else
                        {
                            _log.Info("Html Sanitizer - is up-to-date...no need for synch'ing");
                        }

                        _log.Info("Local Domain - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.LocalDomain).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Local Domain - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.LocalDomain).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.LocalDomain, obj.GetModuleTimestamp(Module.LocalDomain)))
                        {
                            _log.Info("Sending local Local Domain to master server...");
                            // Local domains use the SendLocalDomainToMaster and
                            // InitializeLocalDomainDownload pair here, while CheckForModuleChanges
                            // uses the LocalDomainRule calls.
                            syncConfig.SendLocalDomainToMaster();

                            _log.Info("Retrieving Local Domain from master server...");
                            syncConfig.InitializeLocalDomainDownload();
                        }
                        else
                        {
                            _log.Info("Local Domain is up-to-date...no need for synch'ing");
                        }

                        _log.Info("Perimeter SMTP Server - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.PerimeterSMTPServer).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Perimeter SMTP Server - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.PerimeterSMTPServer).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.PerimeterSMTPServer, obj.GetModuleTimestamp(Module.PerimeterSMTPServer)))
                        {
                            _log.Info("Sending local Perimeter SMTP Server to master server...");
                            syncConfig.SendPerimeterSMTPToMaster();

                            _log.Info("Retrieving Perimeter SMTP Server from master server...");
                            syncConfig.InitializePerimeterSMTPDownload();
                        }
                        else
                        {
                            _log.Info("Perimeter SMTP Server is up-to-date...no need for synch'ing");
                        }

                        _log.Info("SMTP User - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.SmtpUser).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("SMTP User - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.SmtpUser).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        // SMTP users and the ticket manager are synced only here;
                        // CheckForModuleChanges has no branch for them.
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.SmtpUser, obj.GetModuleTimestamp(Module.SmtpUser)))
                        {
                            _log.Info("Sending local SMTP User to master server...");
                            syncConfig.SendSMTPUserToMaster();

                            _log.Info("Retrieving SMTP User from master server...");
                            syncConfig.InitializeSMTPUserDownload();
                        }
                        else
                        {
                            _log.Info("SMTP User is up-to-date...no need for synch'ing");
                        }

                        _log.Info("Templates - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.Templates).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Templates - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.Templates).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        // Templates are only downloaded, matching the single call in
                        // CheckForModuleChanges.
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.Templates, obj.GetModuleTimestamp(Module.Templates)))
                        {
                            _log.Info("Retrieving Templates from master server...");
                            syncConfig.InitializeTemplateManagerDownload();
                        }
                        else
                        {
                            _log.Info("Termplates are up-to-date...no need for sync");
                        }

                        _log.Info("Ticket Manager - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.TicketManager).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Ticket Manager - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.TicketManager).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.TicketManager, obj.GetModuleTimestamp(Module.TicketManager)))
                        {
                            _log.Info("Sending local Ticket Manager to master server...");
                            syncConfig.SendTicketManagerToMaster();

                            _log.Info("Retrieving Ticket Manager from master server...");
                            syncConfig.InitializeTicketManagerDownload();
                        }
                        else
                        {
                            _log.Info("Ticket Manager is up-to-date...no need for synch'ing");
                        }

                        _log.Info("General Settings - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.GeneralSettings).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("General Settings - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.GeneralSettings).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.GeneralSettings, obj.GetModuleTimestamp(Module.GeneralSettings)))
                        {
                            _log.Info("Sending local General Settings to master server...");
                            // General settings, autoupdate, plugin groups and antispam are sent
                            // and downloaded here, whereas CheckForModuleChanges only downloads
                            // them.
                            syncConfig.SendGeneralSettingsToMaster();

                            _log.Info("Retrieving General Settings from master server...");
                            syncConfig.InitializeGeneralSettingsDownload();
                        }
                        else
                        {
                            _log.Info("General Settings is up-to-date...no need for synch'ing");
                        }

                        _log.Info("Autoupdate settings - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.Autoupdate).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Autoupdate settings - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.Autoupdate).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.Autoupdate, obj.GetModuleTimestamp(Module.Autoupdate)))
                        {
                            _log.Info("Sending local Autoupdate Settings to master server...");
                            syncConfig.SendAutoupdateToMaster();

                            _log.Info("Retrieving Autoupdate Settings from master server...");
                            syncConfig.InitializeAutoupdateDownload();
                        }
                        else
                        {
                            _log.Info("Autoupdate Settings is up-to-date...no need for synch'ing");
                        }

                        _log.Info("Plugin Groups settings - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.PluginGroup).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Plugin Groups settings - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.PluginGroup).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.PluginGroup, obj.GetModuleTimestamp(Module.PluginGroup)))
                        {
                            _log.Info("Sending local Plugin Group Settings to master server...");
                            syncConfig.SendPluginGroupToMaster();

                            _log.Info("Retrieving Autoupdate Plugin Group from master server...");
                            syncConfig.InitializePluginGroupDownload();
                        }
                        else
                        {
                            _log.Info("Plugin Group Settings is up-to-date...no need for synch'ing");
                        }

                        _log.Info("Antispam settings - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.Antispam).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Antispam settings - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.Antispam).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.Antispam, obj.GetModuleTimestamp(Module.Antispam)))
                        {
                            _log.Info("Sending local Plugin Group Settings to master server...");
                            syncConfig.SendAntispamToMaster();

                            _log.Info("Retrieving Antispam from master server...");
                            syncConfig.InitializeAntispamDownload();
                        }
                        else
                        {
                            _log.Info("Antispam Settings is up-to-date...no need for synch'ing");
                        }

                        _log.Info("Access control settings - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.AccessControl).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Access control - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.AccessControl).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.AccessControl, obj.GetModuleTimestamp(Module.AccessControl)))
                        {
                            _log.Info("Sending local access control settings to master server...");
                            syncConfig.SendAccessControlRuleToMaster();

                            _log.Info("Retrieving access control settings  from master server...");
                            syncConfig.InitializeAccessControlRuleDownload();
                        }
                        else
                        {
                            _log.Info("Access control settings  is up-to-date...no need for synch'ing");
                        }

                        _log.Info("Virus Scan List - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.VirusScanList).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Virus Scan List - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.VirusScanList).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        // The three virus scan modules are only downloaded; local antivirus
                        // settings are never sent to the master.
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.VirusScanList, obj.GetModuleTimestamp(Module.VirusScanList)))
                        {
                            _log.Info("Retrieving virus scan list from master server...");
                            syncConfig.InitializeVirusScanListDownload();
                        }
                        else
                        {
                            _log.Info("Virus Scan List is up-to-date...no need for synch'ing");
                        }

                        _log.Info("Virus Scan - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.VirusScan).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Virus Scan - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.VirusScan).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.VirusScan, obj.GetModuleTimestamp(Module.VirusScan)))
                        {
                            _log.Info("Retrieving virus scan from master server...");
                            syncConfig.InitializeVirusScanDownload();
                        }
                        else
                        {
                            _log.Info("Virus Scan is up-to-date...no need for synch'ing");
                        }

                        _log.Info("Virus Scan List Priority - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.VirusScanListPriority).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Virus Scan List Priority - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.VirusScanListPriority).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.VirusScanListPriority, obj.GetModuleTimestamp(Module.VirusScanListPriority)))
                        {
                            _log.Info("Retrieving virus scan list priority from master server...");
                            syncConfig.InitializeVirusScanListPriorityDownload();
                        }
                        else
                        {
                            _log.Info("Anti Virus is up-to-date...no need for synch'ing");
                        }

                        _log.Info("Trojan - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.Trojan).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Trojan - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.Trojan).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        // The trojan and both email exploit modules are only downloaded, as in the
                        // last block of CheckForModuleChanges.
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.Trojan, obj.GetModuleTimestamp(Module.Trojan)))
                        {
                            _log.Info("Retrieving Trojan Settings from master server...");
                            syncConfig.InitializeTrojanDownload();
                        }
                        else
                        {
                            _log.Info("Trojan settings is up-to-date...no need for synch'ing");
                        }

                        _log.Info("Email Exploit - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.EmailExploit).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Email Exploit - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.EmailExploit).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.EmailExploit, obj.GetModuleTimestamp(Module.EmailExploit)))
                        {
                            _log.Info("Retrieving Email Exploit from master server...");
                            syncConfig.InitializeEmailExploitDownload();
                        }
                        else
                        {
                            _log.Info("Email Exploit settings is up-to-date...no need for synch'ing");
                        }

                        _log.Info("Email Exploit List - Local  Timestamp: [{0}]", CHelper.GetCurrentTimeStamp(Module.EmailExploitList).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        _log.Info("Email Exploit List - Master Timestamp: [{0}]", obj.GetModuleTimestamp(Module.EmailExploitList).ToString("dd/MM/yyyy HH:mm:ss.fff"));
                        if (TimeStampState.MasterSynchronized != CHelper.GetTimeStampState(Module.EmailExploitList, obj.GetModuleTimestamp(Module.EmailExploitList)))
                        {

                            _log.Info("Retrieving Email Exploit List from master server...");
                            syncConfig.InitializeEmailExploitListDownload();
                        }
                        else
                        {
                            _log.Info("Email Exploit List settings is up-to-date...no need for synch'ing");
                        }

                    }
                }
                else
                {
                    // Reached when CHelper reports that this machine's name matches the master
                    // server's name.
                    _log.Info("This is the master server...skip sending configuration data.");
                }
            }
            catch (Exception ex)
            {
                // An exception in any module ends the run, and the modules after it in the
                // sequence aren't synced until another first-time sync is triggered.
                _log.Error("Error occured during first time run. Error Message: {0}", ex.Message);
                _log.Error("Full Error Details: {0}", ex.ToString());
            }

            // Set on every path, including after a failure or on the master, so other code waiting
            // on the monitor isn't held back indefinitely.
            _trxMonitor.FirstTimeSyncReady = true;
            _log.Info("<< RunFirstTimeSynchronization()");
        }
        #endregion

    }
}
