/*
 * Hosts the quarantine WCF service over net.tcp as a service plugin and keeps the host in step
 * with centralization settings read through a remoting helper. Init builds an unopened ServiceHost
 * around one QuarantineService instance. Start runs CheckServiceStatus once and then on a timer.
 * CheckServiceStatus acts only when the settings' last-modified stamp changes: it rebuilds the
 * host when it is missing, faulted or its port changed, then opens or closes it depending on
 * whether multi-node setup is disabled. The host, the cached settings and the stamp are fields
 * shared by the timer callbacks and the plugin calls.
 */
using System;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.Threading;
using System.Timers;
using System.Xml;
using MEC;
using MEC.Configuration;
using MEC.Configuration.Base;
using MEC.ConfigurationServices;
using ML.Svc;
using Timer = System.Timers.Timer;

namespace ZalriNia.CentralizedQuarantine
{
    public class CentralizedQuarantine :
        MarshalByRefObject,
        IServicePlugin
    {
        private const string logCategory = "CentralizedQuarantine";

        private ServiceHost serviceHost;
        private QuarantineService service;
        /// <summary>
        /// Stamp seen by the last completed check, null at first. A first check that returns a
        /// non-null stamp always proceeds; if the helper returns null, nothing is done.
        /// </summary>
        private DateTime? oldLastModified;

        public string GetPluginName()
        {
            return logCategory;
        }

        /// <summary>
        /// Builds but does not open a new host; opening is left to CheckServiceStatus. Exceptions
        /// are only logged and true is still returned, leaving serviceHost null or partly
        /// configured. The host argument is not read, so CheckServiceStatus passes null.
        /// </summary>
        public bool Init(IServiceHost host)
        {
            LogDebug("*****************************************************");
            LogDebug("CentralizedQuarantinePlugin::Init >>");

            try
            {
                // Remoting configuration from the app domain's config file is applied only while
                // no channel is registered, so later reinitializations skip it.
                if (ChannelServices.RegisteredChannels.Length == 0)
                {
                    LogDebug("Loading remoting configuration... ");
                    RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
                    LogDebug("Loading remoting configuration... done");
                }

                // Cleared first so that if a constructor below throws, the field is null and the
                // next status check rebuilds the host.
                serviceHost = null;

                service = new QuarantineService();
                // Passing an instance needs the service to be in single instance mode, as
                // QuarantineService is, so every client call reaches this one object.
                serviceHost = new ServiceHost(service);
                // AddDefaultEndpoints added nothing (the host has no base address) and Mono lacks it. Mono has neither port
                // sharing nor security auditing: the mex endpoint and the audit behaviour are left to Windows.
                bool isMono = Type.GetType("Mono.Runtime") != null;

                // Each behaviour is looked up before being added because the collection holds one
                // behaviour per type and throws on a duplicate.
                ServiceMetadataBehavior mex = serviceHost.Description.Behaviors.Find<ServiceMetadataBehavior>();
                if (mex == null)
                {
                    mex = new ServiceMetadataBehavior();
                    serviceHost.Description.Behaviors.Add(mex);
                }

                ServiceCredentials cred = serviceHost.Description.Behaviors.Find<ServiceCredentials>();
                if (cred == null)
                {
                    cred = new ServiceCredentials();
                    serviceHost.Description.Behaviors.Add(cred);
                }
                serviceHost.Credentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
                serviceHost.Credentials.ClientCertificate.Authentication.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;


                ServiceDebugBehavior serviceDebugBehavior =
                    serviceHost.Description.Behaviors.Find<ServiceDebugBehavior>();
                if (serviceDebugBehavior == null)
                {
                    serviceDebugBehavior = new ServiceDebugBehavior();
                    serviceHost.Description.Behaviors.Add(serviceDebugBehavior);
                }
                // Exceptions from the service, including those Add rethrows, reach clients with
                // their details.
                serviceDebugBehavior.IncludeExceptionDetailInFaults = true;

                // The same port value is compared in CheckServiceStatus to decide when the host
                // must be rebuilt.
                string tcpPort = RemotingHelper.GetCentralizationSettings().QuarantineSettings.LocalPort;
                LogDebug("tcpPort - {0}", tcpPort);

                // Streamed transfer with unlimited message size and reader quotas lets large item
                // contents pass without buffering the whole message. Transport security requires a
                // client certificate, and sends and receives each time out after 10 minutes.
                var netTcpBinding = new NetTcpBinding
                {
                    MaxReceivedMessageSize = Int32.MaxValue,
                    Security = new NetTcpSecurity()
                    {
                        Mode = SecurityMode.Transport,
                        Transport = new TcpTransportSecurity()
                        {
                            ClientCredentialType = TcpClientCredentialType.Certificate
                        }
                    },
                    TransferMode = TransferMode.Streamed,
                    ReaderQuotas = new XmlDictionaryReaderQuotas
                    {
                        MaxArrayLength = int.MaxValue,
                        MaxBytesPerRead = int.MaxValue,
                        MaxDepth = int.MaxValue,
                        MaxNameTableCharCount = int.MaxValue,
                        MaxStringContentLength = int.MaxValue
                    },
                    SendTimeout = new TimeSpan(0, 0, 10, 0),
                    ReceiveTimeout = new TimeSpan(0, 0, 10, 0)
                };


                // Windows listens on every address whatever the host name; Mono cannot listen on host 0.
                ServiceEndpoint ep = serviceHost.AddServiceEndpoint(typeof(IQuarantine),
                    netTcpBinding,
                    new Uri(string.Format("net.tcp://localhost:{0}/Quarantine", tcpPort)));


                // Logs only failed message authentication and authorization to the Application
                // event log. With SuppressAuditFailure false, a failure to write an audit entry is
                // not suppressed.
                ServiceSecurityAuditBehavior newAudit = new ServiceSecurityAuditBehavior();

                newAudit.AuditLogLocation = AuditLogLocation.Application;
                newAudit.MessageAuthenticationAuditLevel = AuditLevel.Failure;
                newAudit.ServiceAuthorizationAuditLevel = AuditLevel.Failure;
                newAudit.SuppressAuditFailure = false;

                if (!isMono)
                {
                    serviceHost.AddServiceEndpoint("IMetadataExchange",
                        MetadataExchangeBindings.CreateMexTcpBinding(),
                        string.Format("net.tcp://localhost:{0}/Quarantine/mex", tcpPort));
                }

                // Looks up the service certificate by subject name in the local machine's personal
                // store. If none matches, the throw is caught and logged by Init.
                serviceHost.Credentials.ServiceCertificate.SetCertificate(StoreLocation.LocalMachine,
                    StoreName.My,
                    X509FindType.FindBySubjectName,
                    "LANDETROZalriNia");

                // Removing first lets the audit behaviour built above replace any configured one;
                // on Mono none remains.
                serviceHost.Description.Behaviors.Remove<ServiceSecurityAuditBehavior>();
                if (!isMono)
                {
                    serviceHost.Description.Behaviors.Add(newAudit);
                }

                // Lifecycle events only write trace lines; recovery after a fault is left to the
                // timer-driven status check.
                serviceHost.Opening += (object sender, EventArgs eventArgs) =>
                {
                    LogDebug("Opening Connection ...");
                };

                serviceHost.Opened += (object sender, EventArgs eventArgs) =>
                {
                    LogDebug("Opened Connection ...");
                };

                serviceHost.Closing += (object sender, EventArgs eventArgs) =>
                {
                    LogDebug("Closing connection ...");
                };

                serviceHost.Closed += (object sender, EventArgs eventArgs) =>
                {
                    LogDebug("Closed connection ...");
                };

                serviceHost.Faulted += (object sender, EventArgs eventArgs) =>
                {
                    LogError("Fault detected on WCF host");
                };
            }
            catch (Exception ex)
            {
                LogError("Init - {0}", ex);
            }

            LogDebug("CentralizedQuarantinePlugin::Init <<");

            return true;
        }

        /// <summary>
        /// Checks once now, then every ServiceStatusCheckSeconds seconds, defaulting to two
        /// minutes. A missing key gives 120000 ms and "30" gives 30000 ms. A non-numeric value
        /// makes int.Parse throw out of Start. Elapsed is raised on thread-pool threads.
        /// </summary>
        public bool Start()
        {
            LogDebug("CentralizedQuarantinePlugin::Start >>");

            CheckServiceStatus();

            var checkSeconds = System.Configuration.ConfigurationManager.AppSettings["ServiceStatusCheckSeconds"];
            var serviceStatusTimer = new Timer(checkSeconds == null ? new TimeSpan(0, 0, 2, 0).TotalMilliseconds : new TimeSpan(0, 0, int.Parse(checkSeconds)).TotalMilliseconds);
            serviceStatusTimer.Elapsed += serviceStatusTimer_Elapsed;
            serviceStatusTimer.Start();

            LogDebug("CentralizedQuarantinePlugin::Start <<");
            return true;
        }

        private void serviceStatusTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CheckServiceStatus();
        }

        /// <summary>
        /// Close throws if the host is faulted.
        /// </summary>
        public void Stop()
        {
            LogDebug("CentralizedQuarantinePlugin::Stop >>");

            if (serviceHost != null)
            {
                serviceHost.Close();
            }

            LogDebug("CentralizedQuarantinePlugin::Stop <<");
        }

        private IRemotingHelper remotingHelper;

        /// <summary>
        /// Creates the helper proxy through a RemotingActivator on first use and returns the same
        /// proxy afterwards.
        /// </summary>
        public IRemotingHelper RemotingHelper
        {
            get
            {
                if (remotingHelper != null)
                {
                    return remotingHelper;
                }

                var remotingActivator =
                    new RemotingActivator();

                remotingHelper =
                    (IRemotingHelper)remotingActivator.GetObject(typeof(IRemotingHelper));

                return remotingHelper;
            }
        }

        /// <summary>
        /// Settings as applied by the last check; compared with freshly fetched ones to detect a
        /// changed local port.
        /// </summary>
        public CentralizationObj CurrentCentralizationSettings
        {
            get;
            set;
        }

        /// <summary>
        /// Any throw is logged and gives false, leaving oldLastModified unchanged so the next tick
        /// retries the whole check.
        /// </summary>
        private bool CheckServiceStatus()
        {
            try
            {
                DateTime? lastModifiedTime =
                    RemotingHelper.GetCentralizationLastModified();

                // Do we actually need to update?
                if (lastModifiedTime != oldLastModified)
                {
                    CentralizationObj currentSettings =
                        RemotingHelper.GetCentralizationSettings();

                    // On the first run, seeding the cache makes the port comparison below equal. A
                    // host is then rebuilt only because it is missing or faulted.
                    if (CurrentCentralizationSettings == null)
                    {
                        CurrentCentralizationSettings =
                            currentSettings;
                    }

                    // Check faulted state
                    if (serviceHost == null ||
                        serviceHost.State == CommunicationState.Faulted)
                    {
                        // A null host is treated like a faulted one. It can be null because it was
                        // never built, Init failed, or the disabled branch below dropped it.
                        LogDebug("Service is faulted, reinitializing...");
                        Init(null);
                        LogDebug("Service is faulted, reinitializing...ok");
                    }
                    else if (currentSettings.QuarantineSettings.LocalPort !=
                             CurrentCentralizationSettings.QuarantineSettings.LocalPort)
                    {
                        LogDebug("QuarantineAndReportingSettings have been updated, reinitializing...");

                        // Only an opened or opening host is closed before Init replaces
                        // serviceHost with one bound to the new port.
                        if (serviceHost.State == CommunicationState.Opened ||
                            serviceHost.State == CommunicationState.Opening)
                        {
                            serviceHost.Close();
                        }

                        Init(null);

                        LogDebug("QuarantineAndReportingSettings have been updated, reinitializing...ok");
                    }

                    // After any rebuild, the host is opened unless multi-node setup is disabled;
                    // then it is closed and dropped. If the status turns Disabled, the host is
                    // closed and set null. A later stamp with the status re-enabled sends the null
                    // host through Init and opens it here.
                    if (currentSettings.MultiNodeSetup.Status != MultiNodeStatus.Disabled)
                    {
                        if (serviceHost.State != CommunicationState.Opened &&
                            serviceHost.State != CommunicationState.Opening)
                        {
                            LogDebug("Service is opening...");
                            serviceHost.Open();
                            LogDebug("Service is opening...ok");
                        }
                    }
                    else
                    {
                        if (serviceHost.State != CommunicationState.Closed &&
                            serviceHost.State != CommunicationState.Closing)
                        {
                            LogDebug("Service is closing...");
                            serviceHost.Close();
                            // A closed ServiceHost cannot be reopened, so dropping it makes the
                            // next change go through Init.
                            serviceHost = null;
                            LogDebug("Service is closing...ok");
                        }
                    }

                    // Recorded only after the open or close succeeded, so a failed attempt is
                    // retried on the next tick.
                    oldLastModified = lastModifiedTime;
                    CurrentCentralizationSettings = currentSettings;
                }
            }
            catch (Exception ex)
            {
                LogError("CentralizedQuarantinePlugin::Could not start/stop the host - {0}", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Format overloads pass through string.Format, so text containing braces must use the
        /// single-string overloads; the error variants add an "Error: " prefix.
        /// </summary>
        private void LogDebug(string format, params object[] arg)
        {
            Trace.WriteLine(string.Format(format, arg), logCategory);
        }

        private void LogDebug(string log)
        {
            Trace.WriteLine(log, logCategory);
        }

        private void LogError(string format, params object[] arg)
        {
            Trace.WriteLine("Error: " + string.Format(format, arg), logCategory);
        }

        private void LogError(string log)
        {
            Trace.WriteLine("Error: " + log, logCategory);
        }
    }
}
