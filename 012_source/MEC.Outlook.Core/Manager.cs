/*
 * Connects the Outlook add-in to the client access service, holding the Outlook culture and MAPI
 * session passed at construction. Static members read the product's registry values and compare
 * the service version with the add-in's. Instance members send the user's mail actions, push junk
 * senders and contacts to server lists, and report versions; synchronization and call home run on
 * background tasks. Every service call goes through Request, which needs the properties set by
 * PushClient. After Stop, results are no longer raised to TaskCompleted handlers and
 * synchronization steps not yet started are skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MEC.Configuration.Base;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Exception = System.Exception;
using Resources = MEC.Outlook.Forms.Properties.Resources;

namespace MEC.Outlook.Core
{
    /// <summary>
    ///   The add-in's link to the server: version check, the user's actions, the synchronization of the
    ///   user's Outlook lists, call home, and the sent mails open in inspectors.
    /// </summary>
    public class Manager
    {
        /// <summary>The product's key, written by the add-in's setup.</summary>
        public const string ProductKey = @"SOFTWARE\LANDETRO\SpamTag";

        /// <summary>
        /// How long the version check waits for the service before reporting Time_Out.
        /// </summary>
        private static readonly TimeSpan VersionCheckTimeout = TimeSpan.FromSeconds(30);

        public delegate void TaskCompletionHandler(object sender, MessageItem messageItem);

        public event TaskCompletionHandler TaskCompleted;

        private readonly CultureInfo outlookCulture;
        private readonly NameSpace session;
        private volatile ClientServiceProps clientProps;
        /// <summary>
        /// Volatile because background tasks read these fields while other threads may write them.
        /// </summary>
        private volatile bool stopped;

        /// <param name="lcid">Outlook's UI language.</param>
        /// <param name="mapiNamespace">Outlook's MAPI session.</param>
        public Manager(int lcid, object mapiNamespace)
        {
            // An lcid of 0 or less falls back to the current UI culture.
            this.outlookCulture = lcid > 0 ? CultureInfo.GetCultureInfo(lcid) : CultureInfo.CurrentUICulture;
            this.session = (NameSpace)mapiNamespace;
            this.Tracker = new List<ProcessedMessage>();
        }

        public List<ProcessedMessage> Tracker { get; private set; }

        public void PushClient(ClientServiceProps props)
        {
            // Must come before any service request, since Request builds its client from these
            // properties.
            this.clientProps = props;
        }

        public void Stop()
        {
            this.stopped = true;
            Log.Write("Manager stopped.");
        }

        #region Registry

        public static Version ParseOutlookVersion(string version)
        {
            // For example, "1.2.3" gives major 1, minor 2, build 3; malformed text throws.
            return new Version(version);
        }

        public static string GetLanguageFromRegistry()
        {
            return ReadProductValue("Language");
        }

        public static string GetWebServiceUrlFromRegistry()
        {
            return ReadProductValue("WebServiceUrl");
        }

        public static string GetInstallationFolder()
        {
            // Without the registry value, the folder of this assembly is used.
            return ReadProductValue("InstallFolder") ?? Path.GetDirectoryName(typeof(Manager).Assembly.Location);
        }

        /// <summary>The program of the http: protocol's open command.</summary>
        public static string GetDefaultBrowserPath()
        {
            using (var key = Registry.ClassesRoot.OpenSubKey(@"http\shell\open\command"))
            {
                var command = key == null ? null : key.GetValue(null) as string;
                if (string.IsNullOrEmpty(command)) return null;
                command = command.Trim();
                // For example, "\"x.exe\" -a %1" gives x.exe. An unquoted command yields
                // everything before the first space.
                return command.StartsWith("\"") ? command.Substring(1, command.IndexOf('"', 1) - 1) : command.Split(' ')[0];
            }
        }

        private static string ReadProductValue(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ProductKey))
                return key == null ? null : key.GetValue(name) as string;
        }

        #endregion

        /// <summary>
        ///   Compares the add-in's version with the server's: the same major and minor version match.
        /// </summary>
        public static WebServiceVersionCheck WebServiceVersionTask(string url, bool ignoreSslErrors)
        {
            Uri uri;
            // A URL that isn't absolute fails before any request is started.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                return WebServiceVersionCheck.Invalid_Url;

            var request = Task.Factory.StartNew(() => WCFClient.CreateChannel(url, ignoreSslErrors).GetVersion());
            try
            {
                // On timeout the request keeps running in the background, and its result is
                // ignored.
                if (!request.Wait(VersionCheckTimeout))
                    return WebServiceVersionCheck.Time_Out;
            }
            catch (AggregateException ex)
            {
                Log.Write(String.Format("Web Service version request failed: {0}", ex.InnerException));
                // Wait rethrows a faulted task wrapped in AggregateException. A TimeoutException
                // inside still counts as Time_Out; anything else counts as Communication_Fault.
                return ex.InnerException is TimeoutException ? WebServiceVersionCheck.Time_Out : WebServiceVersionCheck.Communication_Fault;
            }

            Version server;
            if (!Version.TryParse(request.Result, out server))
                return WebServiceVersionCheck.Version_Check_Fail;
            var client = typeof(Manager).Assembly.GetName().Version;
            Log.Write(String.Format("Web Service version {0}, client version {1}", server, client));

            // Only major and minor are compared. A server at 2.3.1 against a client at 2.2.9
            // compares 2.3 with 2.2 and gives Serverhigher_Client_valid, so build and revision
            // never matter.
            var compare = new Version(server.Major, server.Minor).CompareTo(new Version(client.Major, client.Minor));
            if (compare == 0) return WebServiceVersionCheck.VersionCheck_OK;
            return compare > 0 ? WebServiceVersionCheck.Serverhigher_Client_valid : WebServiceVersionCheck.Client_higher_Server_valid;
        }

        /// <summary>
        ///   Sends the user's action on the mail to the server, then raises TaskCompleted with the server's answer.
        /// </summary>
        public void Dispatch(MessageItem messageItem)
        {
            // Resource strings such as the notification title follow Outlook's language on this
            // thread.
            Thread.CurrentThread.CurrentUICulture = this.outlookCulture;
            messageItem.NotificationTitle = Resources.Addin_Title;
            try
            {
                // Sender and subject are read from the Outlook item only once; Sanitized marks the
                // item so a repeated dispatch skips this lookup.
                if (!messageItem.Sanitized)
                {
                    var mail = (MailItem)this.session.GetItemFromID(messageItem.EntryID, messageItem.StoreID);
                    messageItem.SenderEmailAddress = mail.SenderEmailAddress;
                    messageItem.Subject = mail.Subject;
                    messageItem.Sanitized = true;
                }

                Log.Write(String.Format("Dispatching {0} (domain: {1}) for {2}", messageItem.Action, messageItem.UseEmailDomain, messageItem.SenderEmailAddress));
                var response = this.Request(client => client.SubmitAction(messageItem.Action.ToString(), messageItem.UseEmailDomain,
                    messageItem.SenderEmailAddress, messageItem.Subject));
                messageItem.Result = response.Result;
                messageItem.Notification = response.Message;
            }
            catch (Exception ex)
            {
                // Any failure, including rejected credentials, becomes an Error result carrying
                // the exception's message instead of propagating.
                Log.Write(String.Format("Error: Dispatch failed with error: {0}", ex));
                messageItem.Result = ClientAccessResult.Error;
                messageItem.Notification = ex.Message;
            }

            Log.Write(String.Format("Dispatch result: {0} {1}", messageItem.Result, messageItem.Notification));
            // Copied to a local so a handler removed concurrently can't become null between the
            // check and the call.
            var handler = this.TaskCompleted;
            // After Stop the result is still logged but no longer raised.
            if (handler != null && !this.stopped)
                handler(this, messageItem);
        }

        /// <summary>
        ///   Hands the user's Outlook lists over to the server in the background: the senders of the
        ///   Junk E-mail folder, and the contacts' addresses. Returns whether the tasks were launched.
        /// </summary>
        public bool Synch(SynchTasks tasks)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Stop is rechecked before each list, so stopping between the two skips the
                    // contacts.
                    if (tasks.OutlookToMECSynch && !this.stopped)
                        this.SynchList("OutlookJunk", this.Addresses(OlDefaultFolders.olFolderJunk, item => item is MailItem ? ((MailItem)item).SenderEmailAddress : null));
                    if (tasks.OutlookContactsSynch && !this.stopped)
                        this.SynchList("OutlookContacts", this.Addresses(OlDefaultFolders.olFolderContacts, item => item is ContactItem ? ((ContactItem)item).Email1Address : null));
                }
                catch (Exception ex)
                {
                    // Failures stay inside the task and are only logged, since the caller has
                    // already received true.
                    Log.Write(String.Format("Error: Synchronization failed with error: {0}", ex));
                }
            });
            return true;
        }

        /// <summary>
        ///   Tells the server which add-in and Outlook versions run, in the background.
        /// </summary>
        public void CallHome(string outlookVersion)
        {
            var clientVersion = typeof(Manager).Assembly.GetName().Version.ToString();
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Request needs a result type, so the call is wrapped to return 0.
                    this.Request(client => { client.CallHome(clientVersion, outlookVersion); return 0; });
                    Log.Write(String.Format("Called home: add-in {0}, Outlook {1}", clientVersion, outlookVersion));
                }
                catch (Exception ex)
                {
                    Log.Write(String.Format("Error: Call home failed with error: {0}", ex));
                }
            });
        }

        private void SynchList(string list, string[] addresses)
        {
            var response = this.Request(client => client.SynchList(list, addresses));
            Log.Write(String.Format("Synchronized {0} ({1} addresses): {2}", list, addresses.Length, response.Result));
        }

        private string[] Addresses(OlDefaultFolders folder, Func<object, string> address)
        {
            return this.session.GetDefaultFolder(folder).Items.Cast<object>().Select(address)
                .Where(a => !string.IsNullOrWhiteSpace(a)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        private T Request<T>(Func<IClientAccessService, T> request)
        {
            var props = this.clientProps;
            // Each request builds a new client from the latest properties and disposes it once the
            // call returns.
            var client = new WCFClient(props.IgnoreSSLErros).GetClient(props);
            // A null client is reported as rejected credentials, which Dispatch turns into an
            // Error result.
            if (client == null)
                throw new CredentialsException("Authentication failed.");
            using ((IDisposable)client)
                return request(client);
        }
    }
}
