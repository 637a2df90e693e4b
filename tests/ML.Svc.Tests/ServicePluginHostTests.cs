/*
 * Drives ServicePluginHost end to end with a plugin defined here. A temporary folder gets a host
 * config that names the plugin and its own config file, the host loads and then stops it, and the
 * test reads back the calls the plugin wrote. The plugin reports the friendly name of the domain
 * it runs in, which the test expects to be the plugin's type name. The file is the only channel
 * from plugin to test.
 */
using System;
using System.IO;
using ML.Svc;
using Xunit;

namespace ML.Svc.Tests
{
    // A plugin for this test only: records each call of the host in a file named by its config.
    public class RecordingPlugin : MarshalByRefObject, IServicePlugin
    {
        private string _record;

        private void Note(string what)
        {
            File.AppendAllText(_record, what + Environment.NewLine);
        }

        public string GetPluginName() { return "Recording"; }

        public bool Init(IServiceHost host)
        {
            // The record file name comes from the plugin's own appSettings (rec.config here), so
            // the test only sees calls.txt in the config dir if that file was the plugin's
            // configuration.
            _record = Path.Combine(host.GetConfigDir(), System.Configuration.ConfigurationManager.AppSettings["record"]);
            Note("Init " + AppDomain.CurrentDomain.FriendlyName);
            return true;
        }

        public bool Start() { Note("Start"); return true; }

        public void Stop() { Note("Stop"); }
    }

    public class ServicePluginHostTests
    {
        [Fact]
        public void LoadsEachPluginInItsOwnDomainThenStopsIt()
        {
            // A fresh folder per run means calls.txt starts empty, so the exact three lines can be
            // asserted.
            string dir = Path.Combine(Path.GetTempPath(), "mlsvc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "host.config"),
                "<configuration><plugins><plugin type='ML.Svc.Tests.RecordingPlugin' assembly='ML.Svc.Tests' config='rec.config'/></plugins></configuration>");
            File.WriteAllText(Path.Combine(dir, "rec.config"),
                "<configuration><appSettings><add key='record' value='calls.txt'/></appSettings></configuration>");

            var host = new ServicePluginHost(dir);
            host.Load(Path.Combine(dir, "host.config"));
            host.StopAll();

            string[] calls = File.ReadAllLines(Path.Combine(dir, "calls.txt"));
            // Order matters: Init must come before Start, and Stop comes from StopAll.
            Assert.Equal(new[] { "Init ML.Svc.Tests.RecordingPlugin", "Start", "Stop" }, calls);
        }
    }
}
