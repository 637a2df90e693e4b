// Stand-in for the product web site's _Services/ClientAccessService.svc: answers the Outlook add-in and records
// what it receives. It is the add-in's licence server: its licence answer always refuses.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using MEC.Configuration.Base;
using ZalriNia.Logger;

namespace ClientAccessService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ClientAccessService : IClientAccessService
    {
        private static readonly ILoggerEx Log = LogManager.GetLogger("ClientAccessService");
        private readonly string version;
        private readonly IDictionary<string, string> users;
        private readonly ICollection<string> features;
        private readonly ConcurrentDictionary<int, string> sessions = new ConcurrentDictionary<int, string>();
        private readonly ConcurrentQueue<string> records = new ConcurrentQueue<string>();
        private int lastContext;

        public ClientAccessService(string version, IDictionary<string, string> users, ICollection<string> features)
        {
            this.version = version;
            this.users = users;
            this.features = features;
        }

        /// <summary>What the service received, in order.</summary>
        public IEnumerable<string> Records { get { return records; } }

        public string GetVersion()
        {
            return version;
        }

        public int Ping(string username, string password, string domain, bool windowsAuth)
        {
            string known;
            bool accepted = username != null && users.TryGetValue(username, out known) && (windowsAuth || known == password);
            Record("Ping {0}\\{1} (Windows: {2}): {3}", domain, username, windowsAuth, accepted ? "accepted" : "refused");
            if (!accepted) return 0;
            int context = Interlocked.Increment(ref lastContext);
            sessions[context] = username;
            return context;
        }

        public OutlookPluginConfigurationSettings GetConfigurationSettings()
        {
            var settings = new OutlookPluginConfigurationSettings { ContextValue = CurrentContext() };
            foreach (var property in typeof(OutlookPluginConfigurationSettings).GetProperties().Where(p => p.PropertyType == typeof(bool)))
                property.SetValue(settings, features.Contains(property.Name));
            settings.IsLicensed = false;
            Record("Configuration for {0}: licence refused, features {1}", sessions[settings.ContextValue], string.Join(",", features));
            return settings;
        }

        public ClientAccessResponse SubmitAction(string action, bool useEmailDomain, string sender, string subject)
        {
            string target = useEmailDomain && sender != null && sender.Contains("@") ? sender.Substring(sender.IndexOf('@') + 1) : sender;
            Record("Action {0} on {1} (mail \"{2}\") from {3}: refused, no licence", action, target, subject, sessions[CurrentContext()]);
            return new ClientAccessResponse { Result = ClientAccessResult.RequestDenied, Message = string.Format("{0} for {1} was not applied: the licence has expired.", action, target) };
        }

        public ClientAccessResponse SynchList(string list, string[] addresses)
        {
            Record("List {0} from {1}: {2}", list, sessions[CurrentContext()], string.Join(", ", addresses));
            return new ClientAccessResponse { Result = ClientAccessResult.RequestDenied, Message = "The licence has expired." };
        }

        public void CallHome(string clientVersion, string outlookVersion)
        {
            Record("Call home from {0}: SpamTag {1}, Outlook {2}", sessions[CurrentContext()], clientVersion, outlookVersion);
        }

        /// <summary>The context value of the request; a request without a valid one is refused.</summary>
        private int CurrentContext()
        {
            var headers = OperationContext.Current.IncomingMessageHeaders;
            int index = headers.FindHeader(ClientAccessContract.ContextHeader, ClientAccessContract.Namespace);
            int context = index < 0 ? 0 : headers.GetHeader<int>(index);
            if (!sessions.ContainsKey(context))
                throw new FaultException("Not authenticated.");
            return context;
        }

        private void Record(string format, params object[] args)
        {
            string line = string.Format(format, args);
            records.Enqueue(line);
            Log.Info("{0}", line);
        }
    }
}
