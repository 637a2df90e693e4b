/*
 * Answers remote callers' questions about the product's settings file: folders, language, install
 * type and the centralization block. Each settings getter reads through ProductSettings.Load when
 * it is called. Writing the centralization block goes through ProductSettings.Save under
 * ProductSettings.Sync and can put back the file's earlier write time, which
 * GetCentralizationLastModified reports as the settings' change time. Other members compare host
 * names by DNS, map booleans to the configuration database's integers and pass call-home reports
 * to CallHomeServer.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ZalriNia.Logger;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// IRemotingHelper over the product's settings file; the service host publishes it over .NET Remoting.
    /// The centralization settings count as modified when the file is written.
    /// </summary>
    public class RemotingHelper : MarshalByRefObject, IRemotingHelper
    {
        private static readonly ILoggerEx Log = LogManager.GetLogger("MEC.Configuration.Base.RemotingHelper");

        public override object InitializeLifetimeService()
        {
            // A null lease means the remoting lifetime service never expires this object, so
            // clients holding a proxy keep it alive.
            return null;
        }

        public string MEProductFolder
        {
            get { return ProductSettings.FullPath(ProductSettings.Load().MEProductFolder); }
        }

        public string GetProductFolder()
        {
            return ProductSettings.FullPath(ProductSettings.Load().ProductFolder);
        }

        public string GetSuiteFolder()
        {
            return ProductSettings.FullPath(ProductSettings.Load().SuiteFolder);
        }

        public string GetAntispamDataPath()
        {
            return ProductSettings.FullPath(ProductSettings.Load().AntispamDataPath);
        }

        public string GetWebAddressPath()
        {
            return ProductSettings.Load().WebAddressPath;
        }

        public string GetInstalledLanguage()
        {
            return ProductSettings.Load().InstalledLanguage;
        }

        public InstallType GetInstallTypeEnum()
        {
            return ProductSettings.Load().InstallType;
        }

        public bool IsMachinesTheSame(string machineA, string machineB)
        {
            // The same name in any letter case counts as the same machine, with no DNS lookup.
            if (string.Equals(machineA, machineB, StringComparison.OrdinalIgnoreCase))
                return true;
            try
            {
                IPAddress[] addressesA = Dns.GetHostAddresses(machineA);
                IPAddress[] addressesB = Dns.GetHostAddresses(machineB);
                // Otherwise the two are equal when they share an address, or when both resolve to
                // this machine, for example localhost (loopback) and this machine's host name.
                return addressesA.Any(addressesB.Contains) || (IsThisMachine(addressesA) && IsThisMachine(addressesB));
            }
            catch (SocketException ex)
            {
                // A name that DNS cannot resolve makes the answer false, logged as a warning.
                Log.Warn("IsMachinesTheSame({0}, {1}): {2}", machineA, machineB, ex.Message);
                return false;
            }
        }

        private static bool IsThisMachine(IPAddress[] addresses)
        {
            // Looked up on each call, so a change of local addresses shows at once.
            IPAddress[] localAddresses = Dns.GetHostAddresses(Dns.GetHostName());
            return addresses.Any(address => address.Equals(IPAddress.Loopback) || address.Equals(IPAddress.IPv6Loopback) || localAddresses.Contains(address));
        }

        public CentralizationObj GetCentralizationSettings()
        {
            return ProductSettings.Load().Centralization;
        }

        public void SetCentralizationSettings(CentralizationObj settings, bool updateLastModified)
        {
            lock (ProductSettings.Sync)
            {
                // Read before the save so it can be restored; holding the lock keeps another
                // writer under the same lock from moving the time between the save and the
                // restore.
                DateTime lastModified = File.GetLastWriteTime(ProductSettings.FilePath);
                ProductSettings.Save("Centralization", settings);
                // With false, the save leaves the file's time as it was, so
                // GetCentralizationLastModified reports no change.
                if (!updateLastModified)
                    File.SetLastWriteTime(ProductSettings.FilePath, lastModified);
            }
            Log.Info("Centralization settings saved: multi-node {0}, quarantine {1}",
                settings.MultiNodeSetup.Status, settings.QuarantineSettings.Status);
        }

        // In whole milliseconds: a file time set back (SetCentralizationSettings without update) may lose its last digits.
        public DateTime? GetCentralizationLastModified()
        {
            DateTime lastModified = File.GetLastWriteTime(ProductSettings.FilePath);
            // Drops sub-millisecond ticks: 10,000 ticks make a millisecond, so ticks ending in
            // 12,345 lose 2,345.
            return lastModified.AddTicks(-(lastModified.Ticks % TimeSpan.TicksPerMillisecond));
        }

        public QuarantineSettingsObj SelectFromQuarantine()
        {
            return GetCentralizationSettings().QuarantineSettings;
        }

        // The configuration database keeps booleans as Jet does: true is -1.
        public bool GetBooleanDBValue(int value)
        {
            // Any nonzero value reads as true, so both -1 and 1 give true.
            return value != 0;
        }

        public int GetIntDBValue(bool value)
        {
            return value ? -1 : 0;
        }

        public void callHome(MakeCallActions action, string data)
        {
            Log.Info("callHome({0}, {1})", action, data);
            CallHomeServer.Report(action, data);
        }
    }
}
