/*
 * Checks that the patch checker makes one call home per patch and status. PatchRunner is built
 * inside a separate application domain. That domain's configuration names the product settings
 * file and the call-home record file, and puts a remoting service and client on one loopback TCP
 * port, so the checker reads its settings as it does in its own process. The test deploys three
 * patches, makes four CheckMakeCall calls and compares the record file's lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using Xunit;

namespace ZalriNia.PatchChecker.Tests
{
    // Runs in a domain configured as the patch checker's process is: the settings service on the remoting path.
    public class PatchRunner : MarshalByRefObject
    {
        public PatchRunner()
        {
            // Reads remoting from this domain's ConfigurationFile, so the channel exists only in
            // the test's domain.
            RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
        }

        public void Deploy(params string[] idAndStatus)
        {
            // Each "Id:Status" argument is split at the colon and its status parsed by enum name,
            // e.g. "P2:BackedupFailed".
            new PatchChecker().SetDeployedPatchDetails(idAndStatus.Select(s => s.Split(':')).Select(s =>
                new PatchRelease { Id = s[0], PatchStatus = (PatchStatus)Enum.Parse(typeof(PatchStatus), s[1]) }).ToList());
        }

        public void CheckMakeCall(PatchStatus status, string patchId)
        {
            CallHome.CheckMakeCall(status, new PatchChecker(), patchId);
        }
    }

    public class CallHomeTests
    {
        [Fact]
        public void CallsHomeOncePerPatchAndStatusThroughTheSettingsService()
        {
            string dir = Path.Combine(Path.GetTempPath(), "patch-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Port 0 makes the system pick a free port; the listener is stopped so the remoting
            // channel can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(bin, "ProductSettings.xml"), Path.Combine(dir, "ProductSettings.xml"));
            // Creates the folder named by the settings' ProductFolder element, combined with the
            // temp folder.
            Directory.CreateDirectory(Path.Combine(dir, System.Xml.Linq.XDocument.Load(Path.Combine(dir, "ProductSettings.xml")).Root.Element("ProductFolder").Value));
            string config = Path.Combine(dir, "patch.config"), record = Path.Combine(dir, "callhome.txt");
            File.WriteAllText(config, string.Format(@"<configuration><appSettings>
  <add key='ProductSettingsFile' value='{0}'/><add key='CallHomeRecordFile' value='{1}'/></appSettings>
  <system.runtime.remoting><application>
    <service><wellknown mode='Singleton' type='MEC.Configuration.Base.RemotingHelper, MEC.Configuration.Base' objectUri='RemotingHelper.rem'/></service>
    <client><wellknown type='MEC.Configuration.Base.IRemotingHelper, MEC.Configuration.Base' url='tcp://localhost:{2}/RemotingHelper.rem'/></client>
    <channels><channel ref='tcp' port='{2}' rejectRemoteRequests='true'/></channels>
  </application></system.runtime.remoting></configuration>", Path.Combine(dir, "ProductSettings.xml"), record, port));
            // ApplicationBase is the test's bin folder so the new domain can load these
            // assemblies.
            AppDomain domain = AppDomain.CreateDomain("patch", null, new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = config });
            try
            {
                // PatchRunner is a MarshalByRefObject, so the test holds a proxy and every call
                // runs in the patch domain.
                var runner = (PatchRunner)domain.CreateInstanceAndUnwrap(typeof(PatchRunner).Assembly.FullName, typeof(PatchRunner).FullName);
                runner.Deploy("P1:Installed", "P2:BackedupFailed", "P3:Installed");

                // Expected: P4 with Downloaded is recorded as "0|P4". The first Installed with no
                // id records each installed patch, P1 and P3, as 2. The second Installed records
                // nothing more, and BackedupFailed records P2 as 1.
                runner.CheckMakeCall(PatchStatus.Downloaded, "P4");
                runner.CheckMakeCall(PatchStatus.Installed, null);
                runner.CheckMakeCall(PatchStatus.Installed, null);
                runner.CheckMakeCall(PatchStatus.BackedupFailed, null);

                // Drops the first two tab-separated fields of each line and compares only the
                // rest.
                string[] calls = File.ReadAllLines(record).Select(line => string.Join("\t", line.Split('\t').Skip(2))).ToArray();
                Assert.Equal(new[] { "Patch\t0|P4", "Patch\t2|P1", "Patch\t2|P3", "Patch\t1|P2" }, calls);
            }
            finally
            {
                // Unloads the domain, and with it its remoting channel, even when an assertion
                // fails.
                AppDomain.Unload(domain);
            }
        }
    }
}
