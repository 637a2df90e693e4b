/*
 * Checks the centralization settings services by hosting them in one AppDomain and calling them
 * from a second, plugin-like AppDomain over .NET remoting. The fixture copies the shipped host and
 * plugin configs with the port 8085 replaced by a free one. The host config is also repointed to a
 * private copy of the settings file. SettingsClient is created inside the plugin domain and
 * configures remoting from that domain's config. Each of its calls obtains a service proxy through
 * RemotingActivator. The xUnit class fixture shares one host, one client and one settings file
 * across all tests, so a setting one test writes is still there for the next.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Threading;
using MEC;
using MEC.Configuration.Base;
using MEC.ConfigurationServices;
using MEC.TicketManager.Base;
using ML.Svc;
using Xunit;

namespace MEC.Configuration.Base.Tests
{
    // Runs in a domain configured as a plugin is: its config file is the shipped SamplePlugin.config.
    public class SettingsClient : MarshalByRefObject
    {
        public SettingsClient()
        {
            // Uses this domain's configuration file, which the fixture sets to the rewritten
            // plugin config, so the activator below knows the service URLs.
            RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
        }

        private static IRemotingHelper Helper
        {
            // A new proxy is obtained on every access rather than cached.
            get { return (IRemotingHelper)new RemotingActivator().GetObject(typeof(IRemotingHelper)); }
        }

        public CentralizationObj Get() { return Helper.GetCentralizationSettings(); }

        public void Set(CentralizationObj settings, bool updateLastModified) { Helper.SetCentralizationSettings(settings, updateLastModified); }

        public DateTime? LastModified() { return Helper.GetCentralizationLastModified(); }

        public bool IsMachinesTheSame(string a, string b) { return Helper.IsMachinesTheSame(a, b); }

        /// <summary>
        /// Returns one value per name, then one extra element: the LOCALDOMAIN value at index 0.
        /// For example, three names give four values, the last of which is "localhost".
        /// </summary>
        public object[] ReadGeneral(params string[] names)
        {
            var service = (ConfigurationService)new RemotingActivator().GetObject(typeof(ConfigurationService));
            IRule rule = service.Read("Rule://general/<General>");
            var values = new object[names.Length + 1];
            for (int i = 0; i < names.Length; i++)
                values[i] = rule.GetValue(names[i]);
            values[names.Length] = rule.GetValueEx("LOCALDOMAIN").GetValue("LOCALDOMAIN", 0);
            return values;
        }

        /// <summary>
        /// Only asks the activator for the type; the proxy is discarded, and the call exists so a
        /// test can observe whether activation throws.
        /// </summary>
        public void GetTicketManager() { new RemotingActivator().GetObject(typeof(ITicketManager)); }
    }

    // The service host publishing the settings services with its shipped config (on a free port, over a copy of the
    // shipped settings file), and a plugin domain configured with the shipped client snippet.
    public class SettingsServiceFixture : IDisposable
    {
        /// <summary>
        /// A fresh folder per fixture, named with a GUID.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));
        public readonly string SettingsFile;
        public readonly SettingsClient Client;
        private readonly AppDomain _host, _plugin;

        public SettingsServiceFixture()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Dir);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();

            SettingsFile = Path.Combine(Dir, "ProductSettings.xml");
            File.Copy(Path.Combine(bin, "ProductSettings.xml"), SettingsFile);
            string hostConfig = Path.Combine(Dir, "host.config"), pluginConfig = Path.Combine(Dir, "plugin.config");
            // The settings path is replaced with the absolute path of the copy, so the host writes
            // to the copy and not to the shipped file in bin.
            File.WriteAllText(hostConfig, File.ReadAllText(Path.Combine(bin, "ML.Svc.exe.config"))
                .Replace("8085", port).Replace("\"ProductSettings.xml\"", "\"" + SettingsFile + "\""));
            File.WriteAllText(pluginConfig, File.ReadAllText(Path.Combine(bin, "SamplePlugin.config")).Replace("8085", port));

            _host = AppDomain.CreateDomain("host", null, new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = hostConfig });
            // The host object is built in the host domain with Dir as its constructor argument.
            // Load then publishes the services named in the rewritten config.
            var host = (ServicePluginHost)_host.CreateInstanceAndUnwrap("ML.Svc", typeof(ServicePluginHost).FullName, false, 0, null, new object[] { Dir }, null, null);
            host.Load(hostConfig);

            _plugin = AppDomain.CreateDomain("plugin", null, new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = pluginConfig });
            // SettingsClient derives from MarshalByRefObject, so Client is a proxy and every call
            // runs inside the plugin domain under its remoting configuration.
            Client = (SettingsClient)_plugin.CreateInstanceAndUnwrap(typeof(SettingsClient).Assembly.FullName, typeof(SettingsClient).FullName);
        }

        /// <summary>
        /// The plugin domain is unloaded before the host domain it calls into.
        /// </summary>
        public void Dispose()
        {
            AppDomain.Unload(_plugin);
            AppDomain.Unload(_host);
        }
    }

    public class SettingsServiceTests : IClassFixture<SettingsServiceFixture>
    {
        private readonly SettingsServiceFixture _f;

        public SettingsServiceTests(SettingsServiceFixture fixture)
        {
            _f = fixture;
        }

        [Fact]
        public void PluginGetsChangesAndSeesTheSettingsThroughRemoting()
        {
            DateTime? before = _f.Client.LastModified();
            CentralizationObj settings = _f.Client.Get();
            Assert.Equal(MultiNodeStatus.Off, settings.MultiNodeSetup.Status);
            Assert.Empty(settings.MultiNodeSetup.HostNames);
            Assert.Equal("8031", settings.QuarantineSettings.LocalPort);

            // The pause makes a last-modified time written after it compare strictly later than
            // before.
            Thread.Sleep(20);
            settings.MultiNodeSetup.Status = MultiNodeStatus.Master;
            settings.MultiNodeSetup.HostNames.Add(new CentralizationHost { Server = "node2", ConfigurationPort = "8030", URL = "http://node2/" });
            settings.QuarantineSettings.Status = CentralizationStatus.TrueAndWorking;
            _f.Client.Set(settings, true);

            CentralizationObj changed = _f.Client.Get();
            Assert.Equal(MultiNodeStatus.Master, changed.MultiNodeSetup.Status);
            Assert.Equal("node2", Assert.Single(changed.MultiNodeSetup.HostNames).Server);
            Assert.Equal(CentralizationStatus.TrueAndWorking, changed.QuarantineSettings.Status);
            Assert.True(_f.Client.LastModified() > before);
            // The change reaches the private copy of the settings file on disk, not just the
            // in-memory settings.
            Assert.Contains("<Status>Master</Status>", File.ReadAllText(_f.SettingsFile));
            // the rest of the file stays as the administrator wrote it
            Assert.Equal("administrator@localhost", _f.Client.ReadGeneral("MANAGEREMAIL")[0]);
        }

        [Fact]
        public void SetWithoutUpdateKeepsTheLastModifiedTime()
        {
            // Because of the pause, an update to the last-modified time would be detectable; with
            // false it must not change.
            DateTime? before = _f.Client.LastModified();
            Thread.Sleep(20);
            CentralizationObj settings = _f.Client.Get();
            settings.MultiNodeSetup.RemotePort = "8040";
            _f.Client.Set(settings, false);

            Assert.Equal("8040", _f.Client.Get().MultiNodeSetup.RemotePort);
            Assert.Equal(before, _f.Client.LastModified());
        }

        [Fact]
        public void ConfigurationServiceReadsTypedRuleValues()
        {
            object[] values = _f.Client.ReadGeneral("ENABLEQAF", "QUARANTINEOPTION", "NOSUCHVALUE");
            // Values come back typed: a Boolean, an Int32, null for an unknown name, and then the
            // LOCALDOMAIN string.
            Assert.Equal(new object[] { false, 0, null, "localhost" }, values);
        }

        [Fact]
        public void LocalhostAndThisMachineAreTheSameMachine()
        {
            // "localhost" counts as this machine's name, but an unresolvable name does not.
            Assert.True(_f.Client.IsMachinesTheSame("localhost", Environment.MachineName));
            Assert.False(_f.Client.IsMachinesTheSame("localhost", "no-such-host.invalid"));
        }

        [Fact]
        public void ActivatorRefusesATypeTheConfigurationDoesNotName()
        {
            // The plugin config does not name the ticket manager, so the activator throws a
            // RemotingException.
            Assert.Throws<RemotingException>(() => _f.Client.GetTicketManager());
        }
    }
}
