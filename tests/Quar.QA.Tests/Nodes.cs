/*
 * Harness for the quarantine tests. Node copies the shipped settings and configs into a temporary
 * folder, rewires them to free ports and its own store, and runs a ServicePluginHost in a separate
 * application domain. Pipeline builds the pipeline example's config, points it at a node's
 * remoting port and stores, and runs one plugin through a Runner in its own domain. Tests change a
 * running node by rewriting its ProductSettings.xml and poll the outcome with WaitFor. A
 * pipeline's folder lies inside its node's folder, which the node deletes on Dispose, so a
 * pipeline is disposed before its node.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Threading;
using System.Xml.Linq;
using MEC;
using ML.Svc;
using PipelineExample;

namespace Quar.QA.Tests
{
    // A server: the service host with its shipped config and settings, in a folder of its own on free ports; as the
    // quarantine host it runs the centralized quarantine plugin too, open when its multi-node status is Master.
    public class Node : IDisposable
    {
        /// <summary>
        /// Each node gets its own folder under the temp path. Dispose deletes it recursively, along
        /// with any pipeline folders inside it.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "node-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Both ports are picked by field initializers before the constructor body runs, so the
        /// settings edits and config rewrites below can already use them.
        /// </summary>
        public readonly string Settings, Stores, RemotingPort = FreePort(), QuarantinePort = FreePort();
        private readonly bool _quarantineHost;
        private readonly AppDomain _domain;
        private readonly ServicePluginHost _host;

        /// <summary>
        /// Binding to port 0 makes the OS pick a free loopback port, which is then released and
        /// returned as a string. The port is only known to be free at that moment.
        /// </summary>
        public static string FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Finds the single add element with this key anywhere in the document. Single throws on
        /// none or on duplicates, so a config without the key fails the node at once.
        /// </summary>
        private static XElement Setting(XDocument config, string key)
        {
            return config.Descendants("add").Single(a => (string)a.Attribute("key") == key);
        }

        public Node(bool quarantineHost, string multiNodeStatus = "Master")
        {
            // Shipped files are read from the test output folder and copied or saved elsewhere, so
            // the originals stay as they are.
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            _quarantineHost = quarantineHost;
            Directory.CreateDirectory(Path.Combine(Dir, "Temp"));
            Settings = Path.Combine(Dir, "ProductSettings.xml");
            Stores = Path.Combine(Dir, "Quarantine");
            File.Copy(Path.Combine(bin, "ProductSettings.xml"), Settings);
            // Every node gets its own quarantine port. Only the quarantine host also gets the
            // given multi-node status and a working local quarantine.
            EditSettings(c =>
            {
                c.Element("QuarantineSettings").SetElementValue("LocalPort", QuarantinePort);
                if (quarantineHost)
                {
                    c.Element("MultiNodeSetup").SetElementValue("Status", multiNodeStatus);
                    c.Element("QuarantineSettings").SetElementValue("Status", "TrueAndWorking");
                }
            });

            XDocument host = XDocument.Load(Path.Combine(bin, "ML.Svc.exe.config"));
            // The one remoting channel is moved to this node's port, so two nodes in one run don't
            // collide.
            host.Descendants("channel").Single().SetAttributeValue("port", RemotingPort);
            Setting(host, "ProductSettingsFile").SetAttributeValue("value", Settings);
            Setting(host, "QuarantineStoreFolder").SetAttributeValue("value", Stores);
            // On a plain node this removes every plugin element. On the quarantine host it removes
            // all but the centralized quarantine plugin.
            host.Descendants("plugin").Where(p => !quarantineHost || (string)p.Attribute("assembly") != "ZalriNia.CentralizedQuarantine").Remove();
            host.Save(Path.Combine(Dir, "host.config"));
            XDocument plugin = XDocument.Load(Path.Combine(bin, "CentralizedQuarantine.config"));
            foreach (XElement client in plugin.Descendants("wellknown"))
                client.SetAttributeValue("url", ((string)client.Attribute("url")).Replace("8085", RemotingPort));
            Setting(plugin, "TempPath").SetAttributeValue("value", Path.Combine(Dir, "Temp"));
            // A one-second check keeps status changes made by the tests well inside WaitFor's
            // limit of about 15 seconds.
            Setting(plugin, "ServiceStatusCheckSeconds").SetAttributeValue("value", "1");
            plugin.Save(Path.Combine(Dir, "CentralizedQuarantine.config"));

            // The host's domain uses the rewritten host.config as its configuration file, so
            // configuration and remoting inside it are this node's, not the test runner's.
            _domain = AppDomain.CreateDomain("node", null, new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = Path.Combine(Dir, "host.config") });
            // The host is created inside the new domain with Dir as its constructor argument, and
            // is reached from here through a proxy.
            _host = (ServicePluginHost)_domain.CreateInstanceAndUnwrap("ML.Svc", typeof(ServicePluginHost).FullName, false, 0, null, new object[] { Dir }, null, null);
            _host.Load(Path.Combine(Dir, "host.config"));
        }

        /// <summary>
        /// Loads, edits and saves ProductSettings.xml in one step. The first callback gets the
        /// Centralization element and the optional second one gets Rules. Tests use this to change
        /// a node that is already running.
        /// </summary>
        public void EditSettings(Action<XElement> editCentralization, Action<XElement> editRules = null)
        {
            XDocument doc = XDocument.Load(Settings);
            editCentralization(doc.Root.Element("Centralization"));
            if (editRules != null)
                editRules(doc.Root.Element("Rules"));
            doc.Save(Settings);
        }

        public static void SetRuleValue(XElement rules, string uri, string name, string value)
        {
            // Both the rule's Uri and the value's Name must match exactly one element, or Single
            // throws.
            rules.Elements("Rule").Single(r => (string)r.Attribute("Uri") == uri).Elements("Value").Single(v => (string)v.Attribute("Name") == name).Value = value;
        }

        // This node sends its quarantine to the host: this machine under an address the plugins' same-machine check
        // does not take for this machine, as another server would reach it.
        public void SendQuarantineTo(Node host)
        {
            EditSettings(c =>
            {
                c.Element("QuarantineSettings").SetElementValue("Status", "Remote");
                c.Element("QuarantineSettings").SetElementValue("RemoteServer", "[::ffff:127.0.0.1]");
                // This is the host's quarantine port, not its remoting port.
                c.Element("QuarantineSettings").SetElementValue("RemotePort", host.QuarantinePort);
            });
        }

        public string[] Items(string store)
        {
            string folder = Path.Combine(Stores, store);
            // Items are the names of the store's subfolders; a store folder that was never created
            // counts as empty instead of throwing.
            return Directory.Exists(folder) ? Directory.GetDirectories(folder).Select(Path.GetFileName).ToArray() : new string[0];
        }

        /// <summary>
        /// Open means a TCP connect to the quarantine port succeeds. The connection is closed again
        /// at once.
        /// </summary>
        public bool QuarantineServiceOpen()
        {
            try
            {
                new TcpClient("localhost", int.Parse(QuarantinePort)).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms, at most 150 times (about 15 seconds). It returns quietly on
            // timeout, so the caller's next assertion is what reports the failure.
            for (int i = 0; i < 150 && !condition(); i++)
                Thread.Sleep(100);
        }

        // Mono may crash on a later WCF listener once a domain that had one is unloaded: the quarantine host's service is
        // closed and its domains are left to the end of the run.
        public void Dispose()
        {
            if (_quarantineHost)
            {
                // Turning multi-node off is expected to close the quarantine service; the wait
                // lasts until nothing accepts on its port any more.
                EditSettings(c => c.Element("MultiNodeSetup").SetElementValue("Status", "Off"));
                WaitFor(() => !QuarantineServiceOpen());
            }
            else
            {
                // A plain node stops its plugins before its domain is unloaded.
                _host.StopAll();
                AppDomain.Unload(_domain);
            }
            Directory.Delete(Dir, true);
        }
    }

    // The pipeline example in a domain of its own: its shipped config pointed at a node, with the settings given.
    public class Pipeline : IDisposable
    {
        private readonly AppDomain _domain;
        private readonly Runner _runner;
        public readonly string Dir, Pickup;

        public Pipeline(Node node, string pluginType, params string[] settings)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // The folder lies inside the node's folder, so the node's Dispose removes it too.
            Dir = Path.Combine(node.Dir, "pipeline-" + Guid.NewGuid().ToString("N"));
            Pickup = Path.Combine(Dir, "Pickup");
            Directory.CreateDirectory(Dir);
            XDocument config = XDocument.Load(Path.Combine(bin, "PipelineExample.exe.config"));
            foreach (XElement client in config.Descendants("wellknown"))
                client.SetAttributeValue("url", ((string)client.Attribute("url")).Replace("8085", node.RemotingPort));
            // settings is a flat key/value list, and an odd count throws in the loop below. The
            // folder, store and pickup pairs come first, so a caller's pair for the same key is
            // applied later and wins.
            settings = new[] { "ProductPath", Dir, "QuarantineStoreFolder", node.Stores, "NotificationPickupFolder", Pickup }.Concat(settings).ToArray();
            XElement appSettings = config.Root.Element("appSettings");
            for (int i = 0; i < settings.Length; i += 2)
            {
                // Removing before adding leaves one add per key; for example, "QuarPre", "1"
                // replaces any shipped QuarPre entry.
                appSettings.Elements("add").Where(a => (string)a.Attribute("key") == settings[i]).Remove();
                appSettings.Add(new XElement("add", new XAttribute("key", settings[i]), new XAttribute("value", settings[i + 1])));
            }
            config.Save(Path.Combine(Dir, "pipeline.config"));

            _domain = AppDomain.CreateDomain("pipeline", null, new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = Path.Combine(Dir, "pipeline.config") });
            // Runner's constructor runs inside the new domain, so the config it reads there is
            // pipeline.config.
            _runner = (Runner)_domain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName);
            // A null from the example's loader becomes an exception here, so no test runs without
            // a plugin.
            if (!_runner.Load(pluginType))
                throw new InvalidOperationException(pluginType + " failed to initialize");
        }

        // Writes the mail and its scan result and hands them to the plugin as the example does.
        public string Process(string mail, string scanResult)
        {
            // A fresh GUID base name keeps each mail and its scan result paired and never
            // overwritten by a later call.
            string name = Path.Combine(Dir, Guid.NewGuid().ToString("N"));
            File.WriteAllText(name + ".eml", mail);
            File.WriteAllText(name + ".xml", scanResult);
            return _runner.Process(name + ".eml", name + ".xml");
        }

        public void Dispose()
        {
            // The plugin is uninitialized inside its domain before that domain is unloaded.
            _runner.Uninit();
            AppDomain.Unload(_domain);
        }

        // The example's part, in the pipeline's domain.
        public class Runner : MarshalByRefObject
        {
            private IPlugin _plugin;

            public Runner()
            {
                // Remoting is configured from the domain's own config file, so the wellknown
                // clients rewritten above point at the node.
                RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
            }

            public bool Load(string pluginType)
            {
                _plugin = PipelineExample.Pipeline.Load(pluginType, new PipelineHost());
                // Success is just whether the loader returned a plugin.
                return _plugin != null;
            }

            public string Process(string mailFile, string scanResultFile)
            {
                return PipelineExample.Pipeline.Process(_plugin, mailFile, scanResultFile);
            }

            public void Uninit()
            {
                _plugin.Uninit();
            }
        }
    }
}
