// Stand-in for Outlook running the SpamTag add-in: the example of Outlook's part. Run it under Xvfb with the
// client access service stand-in running: mono Outlook.exe [site URL] [screenshot.png]
using System;
using System.Linq;
using System.Threading;
using AddinExpress.MSO;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;

namespace Outlook
{
    public static class Program
    {
        public const string AddinType = "IxraRel.AddinModule, IxraRel.OutlookAddin";

        [STAThread]
        public static int Main(string[] args)
        {
            string site = args.Length > 0 ? args[0] : "http://localhost:8731/";
            // As the add-in's setup does: the server's web service address and the language.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LANDETRO\SpamTag"))
            {
                key.SetValue("WebServiceUrl", site + "_Services/");
                key.SetValue("Language", "en-US");
            }
            // The machine's browser: here it prints the address it is given.
            using (var key = Registry.ClassesRoot.CreateSubKey(@"http\shell\open\command"))
                key.SetValue(null, "/bin/echo %1");

            var outlook = new OutlookApplication("16.0.0.4266", 1033);
            var inbox = outlook.Mailbox.Folder(OlDefaultFolders.olFolderInbox);
            var offer = inbox.Add(new Mail("E1", "offers@cheap-pills.example", "Cheap pills", false));
            var news = inbox.Add(new Mail("E2", "news@lists.example.org", "Weekly digest", false));
            var report = outlook.Mailbox.Folder(OlDefaultFolders.olFolderSentMail).Add(new Mail("E3", "alice@example.com", "Quarterly report", true));
            outlook.Mailbox.Folder(OlDefaultFolders.olFolderJunk).Add(new Mail("J1", "winner@lottery.example", "You won", false));
            outlook.Mailbox.Folder(OlDefaultFolders.olFolderContacts).Contents.Add(new Contact("bob@partner.example"));

            using (var user = new User { Username = "alice", Password = "secret", SaveCredentials = true, ScreenshotPath = args.Length > 1 ? args[1] : null })
            using (var host = new AddinHost(outlook, AddinType))
            {
                Step("Outlook starts the add-in (AddinInitialize)", user, host.Start);
                Step("The user selects one mail", user, () => host.Select(offer));
                Console.WriteLine("  Spam enabled: {0}, Not Spam enabled: {1}", host.Find<ADXRibbonButton>(b => b.Caption == "Spam" && b.Visible).Enabled, host.Find<ADXRibbonButton>(b => b.Caption == "Not Spam" && b.Visible).Enabled);
                Step("Ribbon: Spam", user, () => Console.WriteLine("  clicked: {0}", host.ClickRibbon("Spam")));
                Step("Toolbar: Block Domain", user, () => Console.WriteLine("  clicked: {0}", host.ClickToolbar("Block Domain")));
                Step("Ribbon: Globally Allow Sender", user, () => Console.WriteLine("  clicked: {0}", host.ClickRibbon("Globally Allow Sender")));
                Step("The user selects another mail; context menu: This is a Mailing List", user, () => { host.Select(news); Console.WriteLine("  clicked: {0}", host.ClickToolbar("This is a Mailing List")); });
                Step("Outlook's own Junk command Block Sender", user, () => Console.WriteLine("  taken over: {0}", host.RunOutlookCommand("JunkEmailAddToBlockedSendersList")));
                OutlookInspector inspector = null;
                Step("The user opens a sent mail; read-mail ribbon: Not Spam", user, () => { inspector = host.Open(report); Console.WriteLine("  clicked: {0}", host.ClickRibbon("Not Spam")); });
                Step("The user closes the mail", user, () => host.Close(inspector));
                Step("The user selects two mails", user, () => host.Select(offer, news));
                Console.WriteLine("  Spam enabled: {0}", host.Find<ADXRibbonButton>(b => b.Caption == "Spam" && b.Visible).Enabled);
                Step("User Console", user, () => host.ClickRibbon("User Console"));
                Step("Settings", user, () => host.ClickRibbon("Settings"));
                Step("Help", user, () => host.ClickRibbon("Help"));
                Step("About", user, () => host.ClickRibbon("About"));
                Step("Outlook quits", user, host.Quit);
            }
            return 0;
        }

        /// <summary>
        /// Each step waits a fixed 2.5 seconds, which gives the User timer (it looks every 200 ms)
        /// time to find and answer the windows the step opened; a window found later is printed
        /// under a later step.
        /// </summary>
        private static void Step(string title, User user, Action action)
        {
            Console.WriteLine(title);
            action();
            Thread.Sleep(2500);
            string window;
            while (user.Windows.TryDequeue(out window))
                Console.WriteLine("  window: " + window);
        }
    }
}
