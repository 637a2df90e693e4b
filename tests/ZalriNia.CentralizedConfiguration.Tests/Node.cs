/*
 * Runs one configuration node inside the test process. Node gives it a fresh temp folder with
 * databases made by a script, rewrites the shipped settings and configs with free ports and short
 * intervals, then loads the service host in one AppDomain and a NodeClient in a second domain set
 * up from the plugin config. Tests reach the node through Call, over its service as a peer would,
 * or through Client, which runs the plugin's handlers against the same data. Until polls every
 * step that completes later or may fail for a while.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Text.RegularExpressions;
using System.Threading;
using MEC.Configuration.Base;
using MEC.Configuration.Base.ControlLists;
using ML.Svc;
using ZalriNia.CentralizedConfiguration;
using ZalriNia.ControlLists;
using ZalriNia.Utilities.WCF;

namespace ZalriNia.CentralizedConfiguration.Tests
{
    // Runs in a domain configured as the node's plugin domain is (its shipped config file), to do what runs beside the plugin.
    public class NodeClient : MarshalByRefObject
    {
        /// <summary>
        /// Applies the remoting settings of this domain's config file, which Node rewrote with the
        /// same remoting port as the host config.
        /// </summary>
        public NodeClient()
        {
            RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
        }

        /// <summary>
        /// Queues a one-address whitelist add for the destination as the plugin does, with
        /// timestamp and previous as its new and old dates.
        /// </summary>
        public void Queue(string email, string destination, DateTime timestamp, DateTime previous)
        {
            var contract = new GWContract { AllGlobalWhitelist = new List<GlobalWhitelist> { new GlobalWhitelist(email, EmailType.Email, "") } };
            CMultiNodeHandler.AddEntry(contract, Module.GlobalWhitelist, MultiNodeAction.Add, destination, timestamp, previous);
        }

        /// <summary>
        /// Reads the queue database directly, in Id order, as "Module Action DestNode" lines that
        /// tests match by text or by ending.
        /// </summary>
        public List<string> Transfers()
        {
            var rows = new List<string>();
            string db = Path.Combine(ControlLists.CHelper.GetControlListsPath(), ControlLists.CHelper.MultiNodeDBName);
            using (var connection = new SqlCeConnection("Data Source=" + db))
            using (var command = new SqlCeCommand("SELECT [SourceModule], [Action], [DestNode] FROM [Transfers] ORDER BY [Id]", connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(string.Format("{0} {1} {2}", (Module)reader.GetInt32(0), (MultiNodeAction)reader.GetInt32(1), reader.GetString(2)));
            }
            return rows;
        }

        /// <summary>
        /// Starts the download the plugin would start; the test asserts as soon as this returns.
        /// </summary>
        public void InitializeGlobalWhitelistDownload()
        {
            new SynchronizedConfiguration().InitializeGlobalWhitelistDownload();
        }

        public void InitializeEmailExploitListDownload()
        {
            new SynchronizedConfiguration().InitializeEmailExploitListDownload();
        }
    }

    // One server: a service host (ML.Svc) with its shipped configs, its settings file and data in a folder of its own,
    // free ports for its settings service and the configuration service, short intervals; the host loads the plugin.
    public class Node : IDisposable
    {
        /// <summary>
        /// A new folder per node, so nodes in one process never share settings or data.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "multinode-" + Guid.NewGuid().ToString("N"));
        public readonly int Port = FreePort();
        public readonly NodeClient Client;
        private readonly AppDomain _host, _client;
        private readonly ServicePluginHost _svc;

        // masterPort 0: the node is its own master.
        public Node(MultiNodeStatus status, int masterPort, params CentralizationHost[] hosts)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // Put in place of 8085 in both configs, so host and client domain use one remoting
            // port.
            string remoting = FreePort().ToString();
            Directory.CreateDirectory(Dir);
            // Waits for the script to end so the databases exist before the host loads.
            using (var script = System.Diagnostics.Process.Start("bash", string.Format("\"{0}\" \"{1}\"", Path.Combine(bin, "Data", "create-databases.sh"), Path.Combine(Dir, "Product"))))
                script.WaitForExit();
            string hostNames = string.Join("", Array.ConvertAll(hosts, h => string.Format(
                "<Host><Server>{0}</Server><ConfigurationPort>{1}</ConfigurationPort><URL /></Host>", h.Server, h.ConfigurationPort)));
            // Replaces the whole MultiNodeSetup element; Singleline lets .* cross lines. A slave
            // built with masterPort 5000 and Port 5001 gets RemotePort 5000 and LocalPort 5001;
            // masterPort 0 gives both the node's own Port.
            Write("ProductSettings.xml", Regex.Replace(File.ReadAllText(Path.Combine(bin, "ProductSettings.xml")), "<MultiNodeSetup>.*</MultiNodeSetup>",
                string.Format("<MultiNodeSetup><Status>{0}</Status><MasterServer>localhost</MasterServer><RemotePort>{1}</RemotePort>" +
                              "<LocalPort>{2}</LocalPort><HostNames>{3}</HostNames></MultiNodeSetup>", status, masterPort == 0 ? Port : masterPort, Port, hostNames), RegexOptions.Singleline));
            string hostConfig = Write("ML.Svc.exe.config", File.ReadAllText(Path.Combine(bin, "ML.Svc.exe.config"))
                .Replace("8085", remoting).Replace("\"ProductSettings.xml\"", "\"" + Path.Combine(Dir, "ProductSettings.xml") + "\""));
            // Every value of exactly 30000 or 86400000 becomes 300, so timer-driven steps happen
            // within the tests' waits.
            string pluginConfig = Write("CentralizedConfiguration.config", Regex.Replace(
                File.ReadAllText(Path.Combine(bin, "CentralizedConfiguration.config")).Replace("8085", remoting), "value=\"(30000|86400000)\"", "value=\"300\""));

            _host = AppDomain.CreateDomain("host", null, new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = hostConfig });
            // Constructed in the host domain with Dir as its argument and used through a proxy;
            // Load brings up the plugin.
            _svc = (ServicePluginHost)_host.CreateInstanceAndUnwrap("ML.Svc", typeof(ServicePluginHost).FullName, false, 0, null, new object[] { Dir }, null, null);
            _svc.Load(hostConfig);
            _client = AppDomain.CreateDomain("client", null, new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = pluginConfig });
            Client = (NodeClient)_client.CreateInstanceAndUnwrap(typeof(NodeClient).Assembly.FullName, typeof(NodeClient).FullName);
            // Returns once the service answers, retrying failed calls for up to 30 seconds.
            Until(() => { Call(c => c.TestConnection()); return true; });
        }

        public CentralizationHost Host
        {
            get { return new CentralizationHost { Server = "localhost", ConfigurationPort = Port.ToString() }; }
        }

        // Calls the node's configuration service, as another node does.
        public T Call<T>(Func<ISynchronizedConfiguration, T> call)
        {
            // A fresh channel per call, closed after the result is taken; service exceptions reach
            // the caller, which the tests' polling relies on.
            using (var channel = new MultiNodeChannelFactoryCache().GetChannelFactoryFor("localhost", Port).GetClientChannel())
                return call(channel.Channel);
        }

        public void Call(Action<ISynchronizedConfiguration> call)
        {
            Call(c => { call(c); return 0; });
        }

        public List<string> GlobalWhitelist()
        {
            return Call(c => c.GetGlobalWhitelistFromMaster(new ChunkSize { PageNumber = 1, PageSize = 100 }).AllGlobalWhitelist.ConvertAll(e => e.Email));
        }

        public string Write(string name, string text)
        {
            Until(() => { File.WriteAllText(Path.Combine(Dir, name), text); return true; }); // the node may be reading it
            return Path.Combine(Dir, name);
        }

        /// <summary>
        /// Polls every 100 ms for up to 30 seconds. An exception before the deadline counts as not
        /// yet; after it the exception is rethrown, and false gives TimeoutException. A condition
        /// that returns true after its work thus retries that work until it stops throwing.
        /// </summary>
        public static void Until(Func<bool> condition)
        {
            for (DateTime end = DateTime.Now.AddSeconds(30); ; Thread.Sleep(100))
            {
                try
                {
                    if (condition())
                        return;
                }
                catch (Exception)
                {
                    if (DateTime.Now > end)
                        throw;
                }
                if (DateTime.Now > end)
                    throw new TimeoutException();
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port; stopping the listener leaves it
            // for the node to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Stops the plugins before unloading the domains that hold them.
            _svc.StopAll();
            AppDomain.Unload(_client);
            AppDomain.Unload(_host);
        }
    }
}
