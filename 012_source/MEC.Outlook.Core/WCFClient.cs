/*
 * Opens a WCF BasicHttp channel to the client access service, authenticates with Ping, and on
 * success wraps the channel in a ContextClient that adds the returned context value as a SOAP
 * header to every later request. GetClient builds the channel through CreateChannel and picks
 * Windows or decrypted credentials. It then either hands the channel to the wrapper, which closes
 * it on Dispose, or closes it itself and returns null.
 */
using System;
using System.Net;
using System.Net.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using MEC.Configuration.Base;

namespace MEC.Outlook.Core
{
    /// <summary>
    ///   Opens the client access service (_Services/ClientAccessService.svc) for a user.
    /// </summary>
    public class WCFClient
    {
        private readonly bool ignoreSslErrors;

        public WCFClient(bool ignoreSslErrors)
        {
            this.ignoreSslErrors = ignoreSslErrors;
        }

        /// <summary>
        ///   Authenticates the user (Windows identity, or the decrypted credentials); null when the service refuses.
        /// </summary>
        public IClientAccessService GetClient(ClientServiceProps props)
        {
            var channel = CreateChannel(props.URL, ignoreSslErrors);
            // Windows authentication sends the current user and domain with an empty password;
            // otherwise the stored user name and password are decrypted just for this call. A
            // fault, or the 30-second send timeout, thrown by Ping propagates out of GetClient.
            int context = props.IsWindowsAuth
                ? channel.Ping(Environment.UserName, string.Empty, Environment.UserDomainName, true)
                : channel.Ping(Crypto.Decrypt(props.EncUsername), Crypto.Decrypt(props.EncPassword), props.Domain, false);
            // A positive context value means the service accepted the user; zero or a negative
            // value closes the unused channel and yields null, which callers must check.
            if (context > 0)
                return new ContextClient(channel, context);

            ((ICommunicationObject)channel).Close();
            return null;
        }

        internal static IClientAccessService CreateChannel(string url, bool ignoreSslErrors)
        {
            var address = new Uri(new Uri(url), ClientAccessContract.ServiceFile);
            // The URL's scheme alone decides the security mode: https gets transport security,
            // anything else gets none.
            var binding = new BasicHttpBinding(address.Scheme == Uri.UriSchemeHttps ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
            binding.SendTimeout = TimeSpan.FromSeconds(30);
            // The callback is static on ServicePointManager, so it applies to every HttpWebRequest
            // in the process and replaces any callback set earlier. It accepts certificates
            // without errors, and accepts certificates with errors only when the request goes to
            // the service's host.
            if (ignoreSslErrors)
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                    errors == SslPolicyErrors.None || sender is HttpWebRequest && ((HttpWebRequest)sender).RequestUri.Host == address.Host;
            return new ChannelFactory<IClientAccessService>(binding, new EndpointAddress(address)).CreateChannel();
        }

        /// <summary>
        ///   The service for an authenticated user: each request carries the context value.
        /// </summary>
        private class ContextClient : IClientAccessService, IDisposable
        {
            private readonly IClientAccessService channel;
            private readonly int context;

            public ContextClient(IClientAccessService channel, int context)
            {
                this.channel = channel;
                this.context = context;
            }

            /// <summary>
            /// The scope makes OperationContext.Current refer to this channel, so the header goes
            /// only on the message that request sends inside it; leaving the scope restores the
            /// previous context.
            /// </summary>
            private T Call<T>(Func<T> request)
            {
                using (new OperationContextScope((IContextChannel)channel))
                {
                    OperationContext.Current.OutgoingMessageHeaders.Add(
                        MessageHeader.CreateHeader(ClientAccessContract.ContextHeader, ClientAccessContract.Namespace, context));
                    return request();
                }
            }

            public string GetVersion() { return Call(() => channel.GetVersion()); }
            public int Ping(string username, string password, string domain, bool windowsAuth) { return Call(() => channel.Ping(username, password, domain, windowsAuth)); }
            public OutlookPluginConfigurationSettings GetConfigurationSettings() { return Call(() => channel.GetConfigurationSettings()); }
            public ClientAccessResponse SubmitAction(string action, bool useEmailDomain, string sender, string subject) { return Call(() => channel.SubmitAction(action, useEmailDomain, sender, subject)); }
            public ClientAccessResponse SynchList(string list, string[] addresses) { return Call(() => channel.SynchList(list, addresses)); }
            /// <summary>
            /// CallHome returns nothing, so it is wrapped in a lambda that returns 0 in order to
            /// reuse the generic Call.
            /// </summary>
            public void CallHome(string clientVersion, string outlookVersion) { Call(() => { channel.CallHome(clientVersion, outlookVersion); return 0; }); }
            public void Dispose() { ((ICommunicationObject)channel).Close(); }
        }
    }
}
