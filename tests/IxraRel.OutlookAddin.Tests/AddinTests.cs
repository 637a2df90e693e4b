using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using AddinExpress.MSO;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Outlook;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxraRel.OutlookAddin.Tests
{
    /// <summary>
    ///   The add-in loaded by the Outlook stand-in on a mailbox, talking to the client access service stand-in on localhost.
    /// </summary>
    public sealed class AddinTests : IDisposable
    {
        private const string Expired = "The LANDETRO ZalriNia licence has expired.";
        /// <summary>
        /// Log read by Log; the file may already hold lines from earlier tests, so reading starts
        /// at logStart.
        /// </summary>
        private static readonly string SpamTagLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "SpamTag.log");

        /// <summary>
        /// Each request becomes a text record; tests match on prefixes such as "Action",
        /// "Configuration", "Call home" and "List".
        /// </summary>
        private readonly ClientAccessService.ClientAccessService service;
        private readonly ServiceHost site;
        /// <summary>
        /// The version string given here is the one the call-home record must report.
        /// </summary>
        private readonly OutlookApplication outlook = new OutlookApplication("16.0.0.4266", 1033);
        /// <summary>
        /// offer and news sit in the inbox and sent in Sent Mail; tests select or open them as
        /// command targets.
        /// </summary>
        private readonly Mail offer, news, sent;
        /// <summary>
        /// user.Windows holds the text of each window shown, in order, so the credentials prompt is
        /// expected first.
        /// </summary>
        private readonly User user = new User { Username = "alice", Password = "secret", SaveCredentials = true };
        /// <summary>
        /// Length of the shared log when the fixture was built, or 0 if it does not exist yet.
        /// </summary>
        private readonly long logStart;
        /// <summary>
        /// Stays null until Start, or until a test builds the host itself, which is why Dispose
        /// checks it.
        /// </summary>
        private AddinHost host;

        public AddinTests() : this("1.0.0.0") { }

        /// <summary>
        /// Private so that a test can build a second fixture with a different server version.
        /// </summary>
        private AddinTests(string serverVersion)
        {
            // The add-in, its dialogs and the service share this process's thread pool: give it room from the start.
            ThreadPool.SetMinThreads(64, 64);
            // Lets the add-in's concurrent HTTP requests to the one localhost service proceed
            // without queuing behind the default per-host limit.
            ServicePointManager.DefaultConnectionLimit = 64;
            int port;
            // Port 0 makes the OS choose a free port; the listener is stopped at once so the
            // service can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var url = string.Format("http://localhost:{0}/", port);
            // Two accounts: the test user with a password, and the current Windows account with an
            // empty password for the Windows sign-in path.
            service = new ClientAccessService.ClientAccessService(serverVersion, new Dictionary<string, string> { { "alice", "secret" }, { Environment.UserName, "" } },
                new[] { "IsAddToSpamEnabled", "IsAddSenderToPBLEnabled", "IsAddDomainToPBLEnabled", "IsAddToLegitEnabled", "IsAddSenderToPWLEnabled",
                        "IsAddDomainToPWLEnabled", "IsAddEmailToDiscussionEnabled", "IsOutlookJunkSettingToME", "IsOutlookContactsToMEPWL",
                        "IsOverrideOutlookJunkEnabled", "IsShowConsoleButton" });
            // Opened here and closed in Dispose.
            site = ClientAccessService.Program.Open(service, url);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LANDETRO\SpamTag"))
            {
                key.SetValue("WebServiceUrl", url + "_Services/");
                key.SetValue("Language", "en-US");
            }
            ((ApplicationSettingsBase)Type.GetType("IxraRel.Properties.Settings, IxraRel.OutlookAddin").GetProperty("Default").GetValue(null)).Reset();

            var inbox = outlook.Mailbox.Folder(OlDefaultFolders.olFolderInbox);
            offer = inbox.Add(new Mail("E1", "offers@cheap-pills.example", "Cheap pills", false));
            news = inbox.Add(new Mail("E2", "news@lists.example.org", "Weekly digest", false));
            sent = outlook.Mailbox.Folder(OlDefaultFolders.olFolderSentMail).Add(new Mail("E3", "alice@example.com", "Report", true));
            // The junk sender and the contact produce the "List OutlookJunk" and "List
            // OutlookContacts" records that Start and the first test wait on.
            outlook.Mailbox.Folder(OlDefaultFolders.olFolderJunk).Add(new Mail("J1", "winner@lottery.example", "You won", false));
            outlook.Mailbox.Folder(OlDefaultFolders.olFolderContacts).Contents.Add(new Contact("bob@partner.example"));
            logStart = File.Exists(SpamTagLog) ? new FileInfo(SpamTagLog).Length : 0;
        }

        /// <summary>
        /// The host is disposed before the site closes, so the add-in is stopped before its service
        /// disappears.
        /// </summary>
        public void Dispose()
        {
            if (host != null) host.Dispose();
            user.Dispose();
            site.Close();
        }

        /// <summary>
        /// Startup is complete only when the refusal dialog, the call home and the contact list
        /// have all appeared, in any order.
        /// </summary>
        private void Start()
        {
            host = new AddinHost(outlook, Outlook.Program.AddinType);
            host.Start();
            Until(() => Seen("MessageBoxForm") && Recorded("Call home") && Recorded("List OutlookContacts"));
        }

        /// <summary>
        /// Polls every 100 ms and fails the test once 30 s have passed without the condition
        /// holding.
        /// </summary>
        private static void Until(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Thread.Sleep(100);
            }
        }

        private bool Seen(string text) { return user.Windows.Any(w => w.Contains(text)); }
        private bool Recorded(string text) { return service.Records.Any(r => r.Contains(text)); }
        /// <summary>
        /// FileShare.ReadWrite lets the log be read while the add-in still has it open for writing.
        /// </summary>
        private string Log()
        {
            using (var stream = new FileStream(SpamTagLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                stream.Position = logStart;
                return reader.ReadToEnd();
            }
        }

        /// <summary>The user's click, once the server has recorded the action and the add-in has its answer.</summary>
        private void Act(Func<bool> click, string record)
        {
            Assert.True(click());
            Until(() => Recorded(record) && Log().Split('\n').Count(l => l.Contains("Dispatch result")) == service.Records.Count(r => r.StartsWith("Action")));
        }

        /// <summary>
        /// Only visible buttons are searched, so a caption that also exists on a hidden ribbon is
        /// not matched.
        /// </summary>
        private ADXRibbonButton Ribbon(string caption) { return host.Find<ADXRibbonButton>(b => b.Caption == caption && b.Visible); }

        [Fact]
        public void Start_AuthenticatesSynchronizesCallsHomeAndDisablesTheCommandsWhenTheLicenceIsRefused()
        {
            Start();

            Assert.StartsWith("CredentialsForm", user.Windows.First());
            Assert.Contains(user.Windows, w => w.StartsWith("MessageBoxForm") && w.Contains(Expired));
            Assert.Contains("Configuration for alice: licence refused", service.Records.First(r => r.StartsWith("Configuration")));
            Assert.Contains("List OutlookJunk from alice: winner@lottery.example", service.Records);
            Assert.Contains("List OutlookContacts from alice: bob@partner.example", service.Records);
            Assert.Contains(service.Records, r => r.StartsWith("Call home from alice: SpamTag 1.0.0.0, Outlook 16.0.0.4266"));
            Assert.False(Ribbon("Spam").Enabled);
            Assert.False(Ribbon("Not Spam").Enabled);
        }

        [Fact]
        public void Start_WithANewerServer_TellsTheUserAndAsksNothing()
        {
            user.Dispose();
            using (var newer = new AddinTests("2.0.0.0"))
            {
                // Start is not used because it waits for a call home that this version check never
                // reaches.
                newer.host = new AddinHost(newer.outlook, Outlook.Program.AddinType);
                newer.host.Start();
                Until(() => newer.Seen("MessageBoxForm"));

                Assert.Contains("newer than SpamTag", newer.user.Windows.Single());
                // No request reaches the service at all: the add-in stops at the version check,
                // before authenticating.
                Assert.Empty(newer.service.Records);
            }
        }

        [Fact]
        public void MailActions_AreDispatchedForTheSelectedMailAndTheServersAnswerIsShown()
        {
            Start();
            host.Select(offer);

            Act(() => host.ClickRibbon("Spam"), "Action Spam on offers@cheap-pills.example (mail \"Cheap pills\")");
            // Block Domain acts on the sender's domain, cheap-pills.example, not on the full
            // address.
            Act(() => host.ClickToolbar("Block Domain"), "Action BlockList on cheap-pills.example (mail \"Cheap pills\")");
            Act(() => host.ClickRibbon("Globally Allow Sender"), "Action GlobalWhiteList on offers@cheap-pills.example");
            host.Select(news);
            Act(() => host.ClickToolbar("This is a Mailing List"), "Action DiscussionList on news@lists.example.org (mail \"Weekly digest\")");

            // Every action is refused because the licence was refused at startup.
            Assert.All(service.Records.Where(r => r.StartsWith("Action")), r => Assert.EndsWith("from alice: refused, no licence", r));
            Assert.Contains("Dispatch result: RequestDenied BlockList for cheap-pills.example was not applied", Log());
        }

        [Fact]
        public void OutlookJunkCommands_AreTakenOverWhereTheServerOverridesOutlookJunk()
        {
            Start();
            host.Select(news);

            // With IsOverrideOutlookJunkEnabled switched on, Outlook's own safe-domain command
            // becomes a WhiteList action on the sender's domain.
            Act(() => host.RunOutlookCommand("JunkEmailAddToSafeDomainList"), "Action WhiteList on lists.example.org");
            // The junk options command opens the user console instead, which the log confirms.
            Assert.True(host.RunOutlookCommand("JunkEmailOptions"));
            Assert.Contains("Launching User Console...", Log());
        }

        [Fact]
        public void SelectionChange_EnablesTheCommandsForExactlyOneMail()
        {
            Start();

            host.Select(offer);
            Assert.True(Ribbon("Spam").Enabled && Ribbon("Not Spam").Enabled);
            // Selecting two mails disables both commands, as does selecting a contact rather than
            // a mail.
            host.Select(offer, news);
            Assert.False(Ribbon("Spam").Enabled || Ribbon("Not Spam").Enabled);
            host.Select(offer);
            host.Select(new Contact("carol@example.com"));
            Assert.False(Ribbon("Spam").Enabled);
        }

        [Fact]
        public void Inspectors_TrackTheOpenSentMailForTheReadMailCommands_AndQuitStopsTheAddin()
        {
            Start();

            // With an inspector open, Not Spam acts on the mail shown in it, here the sent report.
            var inspector = host.Open(sent);
            Act(() => host.ClickRibbon("Not Spam"), "Action Ham on alice@example.com (mail \"Report\")");
            host.Close(inspector);
            host.Quit();
            // Quitting Outlook stops the add-in, which writes "Manager stopped." to its log.
            Until(() => Log().Contains("Manager stopped."));
        }

        [Fact]
        public void Settings_AcceptedUnchanged_KeepTheWindowsSignIn()
        {
            Start();
            // WindowsAuth is saved as true before Settings opens, so the second Configuration
            // request uses the Windows account with an empty password.
            var settings = (ApplicationSettingsBase)Type.GetType("IxraRel.Properties.Settings, IxraRel.OutlookAddin").GetProperty("Default").GetValue(null);
            settings["WindowsAuth"] = true;
            settings.Save();

            host.ClickRibbon("Settings");
            Until(() => service.Records.Count(r => r.StartsWith("Configuration")) == 2);
            Assert.Contains(service.Records, r => r.EndsWith("(Windows: True): accepted"));
            // Accepting the dialog without changes keeps WindowsAuth true.
            Assert.True((bool)settings["WindowsAuth"]);
        }

        [Fact]
        public void ConsoleSettingsHelpAbout_OpenTheirPagesAndForms()
        {
            // The machine's browser, as the example registers one: here it records the addresses it is given.
            string browser = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "browser.sh"), opened = browser + ".txt";
            // Removes addresses recorded by an earlier run so that the line count below counts
            // only this run.
            File.Delete(opened);
            File.WriteAllText(browser, "#!/bin/sh\necho \"$@\" >> " + opened + "\n");
            // The script must be executable for the shell open command to run it.
            Process.Start("chmod", "+x " + browser).WaitForExit();
            // Registers the script as the http open command, so pages the add-in opens are
            // appended to the record file.
            using (var key = Registry.ClassesRoot.CreateSubKey(@"http\shell\open\command"))
                key.SetValue(null, browser + " %1");
            Start();

            host.ClickRibbon("User Console");
            host.ClickRibbon("Help");
            host.ClickRibbon("Settings");
            Until(() => service.Records.Count(r => r.StartsWith("Configuration")) == 2);
            host.ClickRibbon("About");
            Until(() => Seen("AboutForm"));

            // At least two lines are needed: one for the user console and one for the help page.
            Until(() => File.Exists(opened) && File.ReadAllLines(opened).Length >= 2);
            var pages = File.ReadAllLines(opened);
            // The double slash comes from the registry URL ending in "/".
            Assert.Contains(pages, p => Regex.IsMatch(p, "^http://localhost:[0-9]+//Pages/Default.aspx\\?UserConsole=true$"));
            Assert.Contains(pages, p => p.Contains("/Help/en/meplug.htm?MTI=0|MTJ=0|GB=0|GBD=0|GW=0|GWD=0|"));
            Assert.Contains(user.Windows, w => w.StartsWith("SettingsForm") && w.Contains("_Services/"));
            Assert.Contains(user.Windows, w => w.StartsWith("AboutForm") && w.Contains("1.0.0.0"));
        }
    }
}
