/*
 * Tests the quarantine service plugin inside a real service host. A shared fixture makes the node
 * a Master and a working quarantine host on free ports, keeping every file in a folder of the
 * test's own. It rewrites the host config to keep only the quarantine plugin, and the plugin
 * config to use a temp folder and one-second status checks, then starts the host in its own
 * AppDomain. xUnit shares that one fixture across the test class, so a test that changes the
 * settings file restores it in a finally block, and later tests depend on that. Tests reach the
 * service over net.tcp through Call. They check the results in the store folders, the temp folder
 * and the settings file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using MEC.Configuration.Base;
using ML.Svc;
using Xunit;

namespace ZalriNia.CentralizedQuarantine.Tests
{
    // The service host started with its shipped config and the plugin's shipped config (free ports, files in a folder of
    // the test's own), over a copy of the shipped settings made this node the quarantine host.
    public class QuarantineHostFixture : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits and no dashes, so each fixture gets a fresh folder.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "cquar-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// SettingsFile is the copy the host is pointed at. Stores is the root the host is given
        /// for the Spam and Malware stores.
        /// </summary>
        public readonly string SettingsFile, Stores;
        private readonly AppDomain _host;
        private readonly ServicePluginHost _plugins;

        /// <summary>
        /// Returns the port as a string, since it goes straight into XML values.
        /// </summary>
        public static string FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            return port;
        }

        public QuarantineHostFixture()
        {
            // port is the remoting channel port. The host config's channel and the plugin config's
            // wellknown URLs both use it.
            string bin = AppDomain.CurrentDomain.BaseDirectory, port = FreePort();
            // Creating Temp also creates Dir.
            Directory.CreateDirectory(Path.Combine(Dir, "Temp"));
            SettingsFile = Path.Combine(Dir, "ProductSettings.xml");
            Stores = Path.Combine(Dir, "Quarantine");
            File.Copy(Path.Combine(bin, "ProductSettings.xml"), SettingsFile);
            // The node must be the multi-node master with a working quarantine host. Its net.tcp
            // LocalPort is a second free port, separate from the remoting one.
            EditSettings(s =>
            {
                s.Element("MultiNodeSetup").SetElementValue("Status", "Master");
                s.Element("QuarantineSettings").SetElementValue("Status", "TrueAndWorking");
                s.Element("QuarantineSettings").SetElementValue("LocalPort", FreePort());
            });

            XDocument host = XDocument.Load(Path.Combine(bin, "ML.Svc.exe.config"));
            // Single throws unless the shipped config has exactly one channel element; the key
            // lookups below need exactly one match too.
            host.Descendants("channel").Single().SetAttributeValue("port", port);
            host.Descendants("add").Single(a => (string)a.Attribute("key") == "ProductSettingsFile").SetAttributeValue("value", SettingsFile);
            host.Descendants("add").Single(a => (string)a.Attribute("key") == "QuarantineStoreFolder").SetAttributeValue("value", Stores);
            // Removes every plugin entry except the quarantine assembly, so no other plugin starts
            // in this host.
            host.Descendants("plugin").Where(p => (string)p.Attribute("assembly") != "ZalriNia.CentralizedQuarantine").Remove();
            host.Save(Path.Combine(Dir, "host.config"));
            XDocument plugin = XDocument.Load(Path.Combine(bin, "CentralizedQuarantine.config"));
            foreach (XElement client in plugin.Descendants("wellknown"))
                client.SetAttributeValue("url", ((string)client.Attribute("url")).Replace("8085", port));
            plugin.Descendants("add").Single(a => (string)a.Attribute("key") == "TempPath").SetAttributeValue("value", Path.Combine(Dir, "Temp"));
            // With a one-second check, settings changes are seen well within the 10 s that WaitFor
            // allows.
            plugin.Descendants("add").Single(a => (string)a.Attribute("key") == "ServiceStatusCheckSeconds").SetAttributeValue("value", "1");
            plugin.Save(Path.Combine(Dir, "CentralizedQuarantine.config"));

            _host = AppDomain.CreateDomain("host", null, new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = Path.Combine(Dir, "host.config") });
            // Dir is the single constructor argument; the result is a proxy into the host domain.
            _plugins = (ServicePluginHost)_host.CreateInstanceAndUnwrap("ML.Svc", typeof(ServicePluginHost).FullName, false, 0, null, new object[] { Dir }, null, null);
            _plugins.Load(Path.Combine(Dir, "host.config"));
        }

        public XElement Centralization
        {
            // Reloads the file on every read, so tests see what the plugin itself saved, such as
            // Status and HostURL after a leave or registration.
            get { return XDocument.Load(SettingsFile).Root.Element("Centralization"); }
        }

        // Changes the settings file as the administrator does; the plugin sees the change on its next check.
        public void EditSettings(Action<XElement> edit)
        {
            // Reads, edits and saves the whole file each time, so nothing is cached between edits.
            XDocument doc = XDocument.Load(SettingsFile);
            edit(doc.Root.Element("Centralization"));
            doc.Save(SettingsFile);
        }

        public void EditGeneralRule(string name, string value)
        {
            XDocument doc = XDocument.Load(SettingsFile);
            // Looks for a Value element anywhere in the file by its Name attribute, and exactly
            // one must match.
            doc.Descendants("Value").Single(v => (string)v.Attribute("Name") == name).Value = value;
            doc.Save(SettingsFile);
        }

        // A client as the quarantine actions make it: net.tcp, streamed, the product's certificate; one channel a call.
        // Mono's client ignores its timeouts, and a call that meets the service as it closes waits for ever: give up after 10 s.
        public T Call<T>(Func<IQuarantine, T> call, string port = null)
        {
            // A streamed transfer with no size limit carries the item content stream in one
            // message.
            var binding = new NetTcpBinding { MaxReceivedMessageSize = int.MaxValue, TransferMode = TransferMode.Streamed };
            binding.Security.Mode = SecurityMode.Transport;
            binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Certificate;
            // By default the port is read from the settings file on each call, so after LocalPort
            // is moved Call follows it; passing a port targets an older one.
            var address = new EndpointAddress(new Uri("net.tcp://localhost:" + (port ?? (string)Centralization.Element("QuarantineSettings").Element("LocalPort")) + "/Quarantine"),
                new DnsEndpointIdentity("LANDETROZalriNia"));
            var factory = new ChannelFactory<IQuarantine>(binding, address);
            // Needs a certificate with that subject name in the local machine's personal store.
            factory.Credentials.ClientCertificate.SetCertificate(StoreLocation.LocalMachine, StoreName.My, X509FindType.FindBySubjectName, "LANDETROZalriNia");
            factory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.None;
            try
            {
                // Runs the call on a worker thread so the 10 000 ms wait can be enforced from
                // here.
                Task<T> task = Task.Run(() => call(factory.CreateChannel()));
                if (!((IAsyncResult)task).AsyncWaitHandle.WaitOne(10000))
                    throw new TimeoutException("The quarantine service did not answer");
                // GetResult rethrows the call's own exception rather than an AggregateException,
                // which is what Answers and Assert.Throws expect.
                return task.GetAwaiter().GetResult();
            }
            finally
            {
                // Runs on success, failure and timeout alike, dropping the factory and its channel
                // without a graceful close.
                factory.Abort();
            }
        }

        public void Dispose()
        {
            // Stops the plugins before unloading the domain and deleting the folder, so no file
            // there is still in use.
            _plugins.StopAll();
            AppDomain.Unload(_host);
            Directory.Delete(Dir, true);
        }
    }

    public class QuarantineServiceTests : IClassFixture<QuarantineHostFixture>
    {
        private readonly QuarantineHostFixture _f;

        public QuarantineServiceTests(QuarantineHostFixture fixture)
        {
            _f = fixture;
        }

        /// <summary>
        /// Each item gets a new Guid, so store folders from different tests never collide. The
        /// single recipient is user@localhost, and Content is the given text as ASCII.
        /// </summary>
        private static QuarantineItem Item(ItemType type, string content)
        {
            var item = new QuarantineItem
            {
                Id = Guid.NewGuid(), Type = type, MessageId = "<1@remote.test>", Subject = "Offer", ServerName = "NODE2",
                Sender = new QuarantineEmailAddress { Address = "sender@remote.test", Type = AddressType.SMTP },
                DeliveryTime = DateTime.Now, ScanTime = DateTime.Now, ThreatsXML = "<ThreatReport/>", ThreatsDetail = "Bayesian", ThreatsPlugin = 3,
                Content = new MemoryStream(Encoding.ASCII.GetBytes(content))
            };
            item.Recipients.Add(new QuarantineEmailAddress { Address = "user@localhost", Type = AddressType.SMTP });
            return item;
        }

        private bool Answers(string port = null)
        {
            try
            {
                // Only TestConnection is called, so this tells whether anything is listening and
                // answering on that port.
                return _f.Call(q => { q.TestConnection(); return true; }, port);
            }
            catch (Exception ex) when (ex is CommunicationException || ex is SocketException || ex is TimeoutException)
            {
                return false;
            }
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Tries up to 100 times, 100 ms apart, for about 10 s, then returns without failing;
            // the asserts after each wait check the outcome.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
        }

        [Fact]
        public void ServiceOpensClosesAndMovesAsTheCentralizationSettingsChange()
        {
            Assert.True(Answers());
            // Keeps the current port so the finally block can move the service back to it.
            string port = (string)_f.Centralization.Element("QuarantineSettings").Element("LocalPort"), newPort = QuarantineHostFixture.FreePort();
            try
            {
                // Setting the multi-node status to Off has to close the service.
                _f.EditSettings(s => s.Element("MultiNodeSetup").SetElementValue("Status", "Off"));
                WaitFor(() => !Answers());
                Assert.False(Answers());

                _f.EditSettings(s =>
                {
                    s.Element("MultiNodeSetup").SetElementValue("Status", "Master");
                    // Back to Master on a new port: the service has to reopen on the new port, and
                    // stop answering on the old one.
                    s.Element("QuarantineSettings").SetElementValue("LocalPort", newPort);
                });
                WaitFor(() => Answers());
                Assert.True(Answers());
                Assert.False(Answers(port));
            }
            finally
            {
                _f.EditSettings(s =>
                {
                    s.Element("MultiNodeSetup").SetElementValue("Status", "Master");
                    s.Element("QuarantineSettings").SetElementValue("LocalPort", port);
                });
                // Restores Master and the old port and waits for the service, so later tests find
                // it as the fixture left it.
                WaitFor(() => Answers());
            }
        }

        [Fact]
        public void AddedSpamAndMalwareItemsLandInTheirStores()
        {
            // An unknown item type is expected in the Spam store and the Email type in the Malware
            // store.
            QuarantineItem spam = Item(ItemType.ITEM_TYPE_UNKNOWN, "Subject: Offer\r\n\r\nspam\r\n");
            QuarantineItem malware = Item(ItemType.Email, "Subject: Invoice\r\n\r\nmalware\r\n");
            _f.Call(q => { q.Add(spam); return 0; });
            _f.Call(q => { q.Add(malware); return 0; });

            // Spam folders are named by the Guid in its default dashed form, in upper case.
            string spamItem = Path.Combine(_f.Stores, "Spam", spam.Id.ToString().ToUpperInvariant());
            Assert.Equal("Subject: Offer\r\n\r\nspam\r\n", File.ReadAllText(Path.Combine(spamItem, "message.eml")));
            // users.txt holds one line per recipient.
            Assert.Equal(new[] { "user@localhost" }, File.ReadAllLines(Path.Combine(spamItem, "users.txt")));
            Assert.Contains("<threatdetail>Bayesian</threatdetail>", File.ReadAllText(Path.Combine(spamItem, "properties.xml")));

            // Malware folders use the "B" form, which adds braces around the dashed Guid, in upper
            // case.
            string malwareItem = Path.Combine(_f.Stores, "Malware", malware.Id.ToString("B").ToUpperInvariant());
            Assert.Equal("Subject: Invoice\r\n\r\nmalware\r\n", File.ReadAllText(Path.Combine(malwareItem, "message.eml")));
            // Malware properties list each recipient as "SMTP:address;".
            Assert.Contains("SMTP:user@localhost;", File.ReadAllText(Path.Combine(malwareItem, "properties.xml")));
            // Both adds must leave nothing behind in the configured temp folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(_f.Dir, "Temp")));
        }

        [Fact]
        public void AddIsRefusedWhenThisNodeIsNotTheWorkingQuarantineHost()
        {
            _f.EditSettings(s => s.Element("QuarantineSettings").SetElementValue("Status", "Remote"));
            try
            {
                QuarantineItem spam = Item(ItemType.Spam, "spam");
                // A node whose quarantine status is Remote must refuse Add with a fault and create
                // no store folder.
                Assert.Throws<FaultException<ExceptionDetail>>(() => _f.Call(q => { q.Add(spam); return 0; }));
                Assert.False(Directory.Exists(Path.Combine(_f.Stores, "Spam", spam.Id.ToString().ToUpperInvariant())));
            }
            finally
            {
                _f.EditSettings(s => s.Element("QuarantineSettings").SetElementValue("Status", "TrueAndWorking"));
            }
        }

        [Fact]
        public void NotificationRecipientFollowsTheActionFormSettings()
        {
            try
            {
                // The expected recipient starts as an empty string. Enabling ENABLEQAF gives
                // administrator@localhost, and QUARANTINEOPTION 1 then switches it to the
                // SENDTOUSER address.
                Assert.Equal("", _f.Call(q => q.GetNotificationRecipient()));
                _f.EditGeneralRule("ENABLEQAF", "true");
                Assert.Equal("administrator@localhost", _f.Call(q => q.GetNotificationRecipient()));
                _f.EditGeneralRule("QUARANTINEOPTION", "1");
                _f.EditGeneralRule("SENDTOUSER", "quarantine@localhost");
                Assert.Equal("quarantine@localhost", _f.Call(q => q.GetNotificationRecipient()));
            }
            finally
            {
                // Puts back the two switches so the fixture's settings read as before for later
                // tests.
                _f.EditGeneralRule("ENABLEQAF", "false");
                _f.EditGeneralRule("QUARANTINEOPTION", "0");
            }
        }

        [Fact]
        public void LeaveAndRegistrationChangeTheSavedSettings()
        {
            _f.Call(q => { q.ForceQuarantineHostLeave(); return 0; });
            // ForceQuarantineHostLeave has to save Status "False" to the settings file.
            Assert.Equal("False", (string)_f.Centralization.Element("QuarantineSettings").Element("Status"));

            _f.Call(q => { q.ForceQuarantineHostRegistration(); return 0; });
            XElement quarantine = _f.Centralization.Element("QuarantineSettings");
            // Registration has to save TrueAndWorking and the HostURL, which also returns the
            // fixture to the working state the other tests need.
            Assert.Equal("TrueAndWorking", (string)quarantine.Element("Status"));
            Assert.Equal("http://localhost/", (string)quarantine.Element("HostURL"));
        }
    }
}
