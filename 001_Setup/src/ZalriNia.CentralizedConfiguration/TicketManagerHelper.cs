using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using ZalriNia.ControlLists;
using ZalriNia.Logger;
using ZalriNia.Utilities.WCF;
using MEC.Configuration.Base;
using MEC.TicketManager.Base;
using Conf = MEC.Configuration.Base;

namespace ZalriNia.CentralizedConfiguration
{
    static class TicketManagerHelper
    {
        private static readonly ILoggerEx _log = LogManager.GetLogger("Multinode.Transfers");

        /// <summary>
        /// Returns early when there is nothing to send or the master cannot be reached. Only
        /// certificates that pass the check in InsertIntoMasterTicketmanager are marked synced.
        /// </summary>
        public static void CheckTicketManagerCertificates(IRemotingHelper remotingHelper, string certificateDirectory)
        {
            _log.Info(">> CheckTicketManagerCertificates()");
            IList<string> certsToSync = ZalriNia.ControlLists.CHelper.GetUnsynchedCertificateIDs();

            if (certsToSync == null || certsToSync.Count == 0)
            {
                _log.Info("No certificates to sync...returning");
                _log.Info("<< CheckTicketManagerCertificates()");
                return;
            }

            bool connectionSuccess = true;

            ChannelFactory<ISynchronizedConfiguration> cf = null;
            try
            {
                cf = GetMasterChannelFactory(remotingHelper);
            }
            catch (Exception ex)
            {
                _log.Warn("Testing connection to master server...FAILED");
                _log.Warn("Could not create connection to master. Warning Message: {0}", ex.Message);
                _log.Warn("Warning details: {0}", ex.ToString());
                connectionSuccess = false;
            }

            if (!connectionSuccess)
            {
                _log.Warn("Since connection to master server failed, we'll skip trying to send certificates.");
                _log.Info("<< CheckTicketManagerCertificates()");
                return;
            }

            var unsynched = InsertIntoMasterTicketmanager(certificateDirectory, certsToSync, cf);

            if (unsynched.Count > 0)
            {
                CHelper.SetSynchedCertificates(unsynched.ToList());
            }

            _log.Info("<< CheckTicketManagerCertificates()");
        }

        private static ChannelFactory<ISynchronizedConfiguration> GetMasterChannelFactory(IRemotingHelper remotingHelper)
        {
            _log.Info("Testing connection to master server...");
            Conf.CentralizationObj obj = remotingHelper.GetCentralizationSettings();
            var master = obj.MultiNodeSetup.MasterServer;
            int port = Convert.ToInt32(obj.MultiNodeSetup.RemotePort);

            var channelFactory = CHelper.BuildChannelFactory(master, port);

            // The probe channel is disposed here, and the factory is returned so the caller can
            // open its own channel.
            using (var cc = channelFactory.GetClientChannel())
            {
                cc.Channel.TestConnection();
            }

            _log.Info("Testing connection to master server...SUCCESS");
            return channelFactory;
        }

        private static IList<string> InsertIntoMasterTicketmanager(string certificateDirectory, IList<string> certsToSync, ChannelFactory<ISynchronizedConfiguration> masterChannelFactory)
        {
            List<string> synched = new List<string>();
            using (var cc = masterChannelFactory.GetClientChannel())
            {
                var c = cc.Channel;

                foreach (string id in certsToSync)
                {
                    // Id "A1" reads "A1.bin" and "A1.prp" from certificateDirectory.
                    string certPath = Path.Combine(certificateDirectory, string.Format("{0}.bin", id));
                    string propsPath = Path.Combine(certificateDirectory, string.Format("{0}.prp", id));

                    _log.Info("Certificate Path : {0}", certPath);
                    _log.Info("Properties Path  : {0}", propsPath);

                    // These file reads run outside the try below. An exception from them ends the
                    // whole loop instead of skipping one id.
                    MEC.Configuration.Base.TMContract contract = new MEC.Configuration.Base.TMContract
                    {
                        CertificateID = id,
                        Certificate = ZalriNia.ControlLists.CHelper.ReadBinaryFile(certPath),
                        Properties = ZalriNia.ControlLists.CHelper.GetTicketManagerProperties(propsPath),
                    };

                    // A failed add is logged and skipped, and the id is left out of the result.
                    // The other certificates are still sent.
                    try
                    {
                        c.AddToMasterTicketManager(contract);
                        // An id is returned only if the add did not throw and SenderMachineName
                        // does not match this machine's name.
                        if (!CHelper.IsServerNameEqualToMachineName(contract.SenderMachineName, Environment.MachineName))
                        {
                            synched.Add(id);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Failed AddToMasterTicketManager. Error Message: [{0}]", ex.Message);
                        _log.Error("Full Error Details: {0}", ex.ToString());
                    }
                }
            }
            return synched;
        }
    }
}
