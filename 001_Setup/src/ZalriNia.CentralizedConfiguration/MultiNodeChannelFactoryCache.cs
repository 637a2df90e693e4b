/*
 * Hands out WCF channel factories for the synchronized-configuration service, one for each
 * combination of host, port and client certificate thumbprint. Each request first reads the newest
 * certificate that has a private key from the local machine store, so a newly installed
 * certificate changes the key and leads to a fresh factory. A factory in the Opened or Opening
 * state is reused. Any other state leads to a replacement that SetupFactory builds, which is
 * swapped in atomically and opened.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Security.Cryptography.X509Certificates;
using ZalriNia.Logger;
using MEC.Configuration.Base;

namespace ZalriNia.CentralizedConfiguration
{
    public class MultiNodeChannelFactoryCache 
    {
        private static readonly ILogger Log = LogManager.GetLogger("ZalriNia.CentralizedConfiguration");

        /// <summary>
        /// Keyed by Node, whose equality covers host, port and thumbprint. Entries are never
        /// removed.
        /// </summary>
        private readonly ConcurrentDictionary<Node, ChannelFactory<ISynchronizedConfiguration>> _cache =
            new ConcurrentDictionary<Node, ChannelFactory<ISynchronizedConfiguration>>();

        public ChannelFactory<ISynchronizedConfiguration> GetChannelFactoryFor(string name, int port)
        {
            // Determine desired client cert thumbprint
            var thumb = GetCurrentClientCertificateThumbprint();
            // A null thumbprint becomes an empty string inside Node, so without a matching
            // certificate there is one key per host and port.
            var node = new Node(name, port, thumb);
            // GetOrAdd stores a factory that SetupFactory built but did not open. On the first
            // call for a key, its Created state therefore falls to the default branch and is
            // replaced at once by a second factory that is opened.
            var channelFactory = _cache.GetOrAdd(node, SetupFactory);
            switch (channelFactory.State)
            {
                case CommunicationState.Opened:
                    break;
                case CommunicationState.Opening:
                    break;
                case CommunicationState.Closed:
                    goto default;
                default:
                    // Calling Abort() on a faulted channel throws an exception (could be FaultException though).
                    // Rather than calling Abort() here, we need to replace the cache item with a new channel.
                    var newFactory = SetupFactory(node);
                    // TryUpdate succeeds only if the entry still holds the factory read above. If
                    // another thread has already swapped it, the factory read earlier is returned
                    // and the new one is never opened.
                    if (_cache.TryUpdate(node, newFactory, channelFactory))
                    {
                        Log.Info("Channel factory updated, opening ...");
                        newFactory.Open();
                        channelFactory = newFactory;
                    }
                    break;
            }
            return channelFactory;
        }

        /// <summary>
        /// Returns null both when no certificate with a private key matches and when opening or
        /// searching the store throws. In either case SetupFactory falls back to selecting the
        /// certificate by subject name.
        /// </summary>
        private static string GetCurrentClientCertificateThumbprint()
        {
            try
            {
                using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                {
                    // Because validOnly is false, expired or untrusted certificates stay in the
                    // result. Among those with a private key, the one with the latest NotBefore
                    // wins.
                    store.Open(OpenFlags.ReadOnly);
                    // Must match the Subject used elsewhere
                    var found = store.Certificates.Find(
                        X509FindType.FindBySubjectName,
                        "LANDETROZalriNia",
                        validOnly: false);

                    // Prefer a certificate with private key (usable for client auth)
                    var cert = found.Cast<X509Certificate2>()
                                    .Where(c => c != null && c.HasPrivateKey)
                                    .OrderByDescending(c => c.NotBefore)
                                    .FirstOrDefault();
                    store.Close();
                    return cert?.Thumbprint;
                }
            }
            catch
            {
                return null;
            }
        }

        private ChannelFactory<ISynchronizedConfiguration> SetupFactory(Node n)
        {
            // Streamed transfer, maximum message and buffer sizes, unlimited reader quotas and
            // maximum timeouts remove WCF's default limits on payload size and call duration.
            NetTcpBinding binding = new NetTcpBinding()
            {
                Security =
                {
                    Mode = SecurityMode.Transport,
                    Transport = { ClientCredentialType = TcpClientCredentialType.Certificate }
                },
                TransferMode = TransferMode.Streamed,
                MaxReceivedMessageSize = long.MaxValue,
                MaxBufferSize = int.MaxValue,
                MaxBufferPoolSize = long.MaxValue,
                ReaderQuotas = new System.Xml.XmlDictionaryReaderQuotas
                {
                    MaxDepth = Int32.MaxValue,
                    MaxArrayLength = Int32.MaxValue,
                    MaxStringContentLength = Int32.MaxValue
                },
                SendTimeout = TimeSpan.MaxValue,
                ReceiveTimeout = TimeSpan.MaxValue
            };

            // The factory is returned unopened; GetChannelFactoryFor opens it only when it
            // replaces a cached entry.
            ChannelFactory<ISynchronizedConfiguration> factory = new ChannelFactory<ISynchronizedConfiguration>(binding);
            factory.Endpoint.Address = ClientHelpers.GetEndpoint(n);

            // Client cert selection
            if (!string.IsNullOrWhiteSpace(n.Thumbprint))
            {
                Log.Info("Using client certificate thumbprint for channel factory: {0}", n.Thumbprint);
                factory.Credentials.ClientCertificate.SetCertificate(
                    StoreLocation.LocalMachine,
                    StoreName.My,
                    X509FindType.FindByThumbprint,
                    n.Thumbprint);
            }
            else
            {
                Log.Warn("Client certificate thumbprint not found; falling back to subject-name selection for 'LANDETROZalriNia'.");
                factory.Credentials.ClientCertificate.SetCertificate(
                    StoreLocation.LocalMachine,
                    StoreName.My,
                    X509FindType.FindBySubjectName,
                    "LANDETROZalriNia");
            }

            factory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
            factory.Credentials.ServiceCertificate.Authentication.RevocationMode = X509RevocationMode.NoCheck;

            return factory;
        }
    }
}
