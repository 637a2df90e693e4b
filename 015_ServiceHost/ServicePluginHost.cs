/*
 * Runs a plugin host process. Main takes the folder of its own config file as the config folder
 * and publishes the remoting services that file configures. It then loads each <plugin> entry into
 * a new AppDomain that shares the host's base directory but reads its own config file from that
 * folder. Plugins that pass Init(host) are kept with their domains, even if Start fails. Main then
 * blocks until Ctrl+C, SIGTERM or end of standard input, and calls Stop on each plugin through
 * StopAll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Threading;
using System.Xml.Linq;
using ZalriNia.Logger;

namespace ML.Svc
{
    /// <summary>
    /// Publishes the services of its remoting configuration, then loads the plugins named in the &lt;plugins&gt; section of
    /// its config, each in its own AppDomain with its own config file, calls Init(host) then Start(), and Stop() on each
    /// when asked to stop.
    /// </summary>
    public class ServicePluginHost : MarshalByRefObject, IServiceHost
    {
        private static readonly ILoggerEx Log = LogManager.GetLogger("ML.Svc");
        private readonly string _configDir;
        private readonly List<KeyValuePair<AppDomain, IServicePlugin>> _plugins = new List<KeyValuePair<AppDomain, IServicePlugin>>();

        public ServicePluginHost(string configDir)
        {
            _configDir = configDir;
        }

        public string GetConfigDir()
        {
            return _configDir;
        }

        public override object InitializeLifetimeService()
        {
            // A null lease means the host object never expires under remoting lifetime rules, so
            // plugins that got it through Init keep a live reference to it.
            return null;
        }

        public void Load(string hostConfigFile)
        {
            RemotingConfiguration.Configure(hostConfigFile, false);
            foreach (WellKnownServiceTypeEntry service in RemotingConfiguration.GetRegisteredWellKnownServiceTypes())
                Log.Info("Published {0} as {1}", service.TypeName, service.ObjectUri);
            XElement plugins = XDocument.Load(hostConfigFile).Root.Element("plugins");
            // A missing <plugins> element means no plugins, and a missing attribute casts to null.
            // A null config makes Path.Combine throw inside the other Load, which logs the error
            // and moves on to the next entry.
            foreach (XElement plugin in plugins == null ? Enumerable.Empty<XElement>() : plugins.Elements("plugin"))
                Load((string)plugin.Attribute("type"), (string)plugin.Attribute("assembly"), (string)plugin.Attribute("config"));
        }

        public void Load(string typeName, string assemblyName, string configFile)
        {
            try
            {
                // Example: with the host config at /opt/svc/host.exe.config and config="a.config",
                // the plugin domain reads /opt/svc/a.config; an absolute config path replaces the
                // folder.
                var setup = new AppDomainSetup
                {
                    ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                    ConfigurationFile = Path.Combine(_configDir, configFile)
                };
                AppDomain domain = AppDomain.CreateDomain(typeName, null, setup);
                var plugin = (IServicePlugin)domain.CreateInstanceAndUnwrap(assemblyName, typeName);
                string name = plugin.GetPluginName();
                // Only plugins that pass Init are recorded; one that refuses has its domain
                // unloaded and never gets Stop.
                if (!plugin.Init(this))
                {
                    Log.Error("Plugin {0} failed to initialize", name);
                    AppDomain.Unload(domain);
                    return;
                }
                if (!plugin.Start())
                    Log.Error("Plugin {0} failed to start", name);
                _plugins.Add(new KeyValuePair<AppDomain, IServicePlugin>(domain, plugin));
                Log.Info("Loaded plugin {0} ({1}, {2}) with config {3}", name, typeName, assemblyName, configFile);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to load plugin {0} from {1}: {2}", typeName, assemblyName, ex);
            }
        }

        public void StopAll()
        {
            foreach (var entry in _plugins)
            {
                // Each plugin is stopped in its own try, so one failing Stop doesn't skip the
                // rest; the list is cleared only after the loop, because changing it while
                // enumerating would throw.
                try
                {
                    string name = entry.Value.GetPluginName();
                    entry.Value.Stop();
                    Log.Info("Stopped plugin {0}", name);
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to stop plugin: {0}", ex);
                }
            }
            _plugins.Clear();
        }

        public static int Main(string[] args)
        {
            string configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            var host = new ServicePluginHost(Path.GetDirectoryName(configFile));
            Log.Info("Service host starting");
            host.Load(configFile);

            var stop = new ManualResetEvent(false);
            // Cancelling the event keeps Ctrl+C from ending the process, so StopAll still runs.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGTERM).WaitOne(); stop.Set(); }) { IsBackground = true }.Start();
            // ReadLine gives null only at end of input, so when standard input is closed or comes
            // from an empty file, the host stops at once.
            new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
            Console.WriteLine("Service host running; Ctrl+C or end of input stops it.");
            stop.WaitOne();

            host.StopAll();
            Log.Info("Service host stopped");
            return 0;
        }
    }
}
