/*
 * Keeps the perimeter SMTP server list, and the global whitelist, in step between the master node
 * and the slave nodes of a multi-node setup. Master-side handlers apply a change to the local
 * database unless the change came from this machine. They then queue it through CMultiNodeHandler
 * for every other host. Slave-side handlers apply a change only when the local per-module
 * timestamp fits the sender's previous stamp; otherwise they start a full download on a background
 * thread. A full download asks the master over WCF for a total count, pulls Cfg.BatchSize-sized
 * pages until that count is covered, and then records the last page's timestamp as the local one.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using MEC.Configuration.Base;
using ZalriNia.Logger;
using ZalriNia.ControlLists;
using ZalriNia.ControlLists.GWL;
using ZalriNia.ControlLists.PerimeterSmtp;
using ZalriNia.Utilities.WCF;
namespace ZalriNia.CentralizedConfiguration
{
    public partial class SynchronizedConfiguration : ISynchronizedConfiguration
    {
        #region Perimeter SMTP
        /// <summary>
        /// Slave-side handler for added or changed servers. The local timestamp state is checked
        /// against the sender's OldUpdateDate before anything is written, so an incremental change
        /// is only applied on top of the state it was made from.
        /// </summary>
        public void AddToSlavePerimeterSMTP(PSContract psContract)
        {
            _log.Info(">> AddToSlavePerimterSMTP(List size [{0}])", psContract.PerimeterSmtpServers.Count);
            // The feature flag comes from the master server's configuration; when it is off, the
            // contract is dropped and neither the database nor the timestamp is touched.
            if (!CHelper.GetMasterServer().ConfigurationSync.IsPerimeterSmtpServersEnabled)
            {
                _log.Info("Perimter SMTP Server is disabled...returning");
                _log.Info("<< AddToSlavePerimterSMTP()");
                return;
            }
            // OldUpdateDate is the stamp the sender held before its change. As the warning below
            // says, Obsolete means the local stamp is behind it, so at least one earlier change
            // was missed.
            TimeStampState state = ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.PerimeterSMTP, psContract.OldUpdateDate);
            if (state == TimeStampState.Obsolete)
            {
                _log.Warn("Local timestamp is smaller then the ops timestamp...forcing a full download.");
                _log.Info("<< AddToSlavePerimterSMTP()");

                // The full download runs on its own thread, so this call returns without waiting
                // for the paging over WCF. The incoming contract is not applied at all, because
                // the download is expected to bring its content too.
                System.Threading.Thread threadFullDownload = new System.Threading.Thread(() => LogDownloadFailure(InitializePerimeterSMTPDownload));
                threadFullDownload.Start();
                return;
            }
            _log.Info("Updating local database...");
            // The using block disposes the handler on every path, including the early returns
            // inside it.
            using (CPerSmtp_DBHandler db = new CDBFactory(SetupType.Centralized_Slave).GetPerimeterSmtpServerDB())
            {
                if (!db.Init(CHelper.GetConfigDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< AddToSlavePerimterSMTP()");
                    return;
                }
                if (!db.AddOrUpdate(psContract.PerimeterSmtpServers))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< AddToSlavePerimterSMTP()");
                    return;
                }
            }
            _log.Info("Updating local database...SUCCESS");
            // The stamp advances only when the state is New, and only after the database write
            // succeeded; a failed write returns earlier, so the stamp is never moved past data
            // that was not stored. Any other non-Obsolete state keeps the current stamp.
            if (state == TimeStampState.New)
            {
                _log.Info("Updating local timestamp...");
                if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.PerimeterSMTP, psContract.NewUpdateDate))
                    _log.Info("Updating local timestamp...SUCCESS");
                else
                    _log.Error("Updating local timestamp...FAILED");
            }
            _log.Info("<< AddToSlavePerimterSMTP()");
        }

        /// <summary>
        /// Master-side handler for deletions. It applies the deletion locally when another machine
        /// sent it, then schedules the same deletion for each remaining host.
        /// </summary>
        public void DeleteFromMasterPerimeterSMTP(PSContract psContract)
        {
            _log.Info(">> DeleteFromMasterPerimterSMTP(List size [{0}])", psContract.PerimeterSmtpServers.Count);
            if (!CHelper.GetMasterServer().ConfigurationSync.IsPerimeterSmtpServersEnabled)
            {
                _log.Info("Perimter SMTP Server is disabled...returning");
                _log.Info("<< DeleteFromMasterPerimterSMTP()");
                return;
            }

            // Both names are lowercased so that the comparisons with each other and with the host
            // list do not depend on letter case.
            string sender = psContract.SenderMachineName.ToLowerInvariant();
            string me = Environment.MachineName.ToLowerInvariant();
            // OldUpdateDate is overwritten with the master's current stamp before any local
            // change. The entries queued below therefore carry the master's pre-change stamp, and
            // slaves compare this stamp with their own in DeleteFromSlavePerimeterSMTP.
            psContract.OldUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.PerimeterSMTP);
            // When the sender is this machine, its database already holds the change, so only the
            // fan-out below runs.
            if (!CHelper.IsServerNameEqualToMachineName(sender, me))
            {
                using (CPerSmtp_DBHandler db = new CDBFactory(SetupType.Centralized_Slave).GetPerimeterSmtpServerDB())
                {
                    if (!db.Init(CHelper.GetConfigDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        // Returning here also skips the fan-out loop, so a deletion that failed
                        // locally is not queued for other hosts.
                        return;
                    }
                    if (!db.Delete(psContract.PerimeterSmtpServers))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }

                    _log.Info("Successfully deleted from local db");
                }

                // On the master, the state is taken for NewUpdateDate rather than OldUpdateDate.
                // The local stamp is moved to NewUpdateDate only when that state is Obsolete,
                // meaning the local stamp is behind the incoming one.
                TimeStampState state = ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.PerimeterSMTP, psContract.NewUpdateDate);
                if (state == TimeStampState.Obsolete)
                {
                    _log.Info("Updating local timestamp...");
                    if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.PerimeterSMTP, psContract.NewUpdateDate))
                        _log.Info("Updating local timestamp...SUCCESS");
                    else
                        _log.Error("Updating local timestamp...FAILED");
                }
            }

            // Each configured host gets its own queued entry, except this machine and the sender;
            // the sender already holds the change and must not receive it back.
            foreach (CentralizationHost ch in
                CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (CHelper.IsServerNameEqualToMachineName(ch.Server, me)
                    || CHelper.IsServerNameEqualToMachineName(ch.Server, sender))
                    continue;

                _log.Info("Scheduling tx for [{0}]", ch.Server);
                // Example: with hosts M (this master), S (the sender), A and B, entries are queued
                // for A and B only, each with the same pair of stamps.
                CMultiNodeHandler.AddEntry(psContract, Module.PerimeterSMTP, MultiNodeAction.Delete, ch.Server, psContract.NewUpdateDate, psContract.OldUpdateDate);               
            }

            _log.Info("<< DeleteFromMasterPerimterSMTP()");
        }

        /// <summary>
        /// Mirrors AddToSlavePerimeterSMTP but removes the listed servers. It follows the same
        /// rules: an Obsolete state triggers a full download, and the stamp is only set on New
        /// after a successful delete.
        /// </summary>
        public void DeleteFromSlavePerimeterSMTP(PSContract psContract)
        {
            _log.Info(">> DeleteFromSlavePerimterSMTP(List size [{0}])", psContract.PerimeterSmtpServers.Count);
            if (!CHelper.GetMasterServer().ConfigurationSync.IsPerimeterSmtpServersEnabled)
            {
                _log.Info("Perimter SMTP Server is disabled...returning");
                _log.Info("<< DeleteFromSlavePerimterSMTP()");
                return;
            }

            TimeStampState state = ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.PerimeterSMTP, psContract.OldUpdateDate);
            if (state == TimeStampState.Obsolete)
            {
                _log.Warn("Local timestamp is smaller then the ops timestamp...forcing a full download.");
                _log.Info("<< DeleteFromSlavePerimterSMTP()");
                System.Threading.Thread threadFullDownload = new System.Threading.Thread(() => LogDownloadFailure(InitializePerimeterSMTPDownload));
                threadFullDownload.Start();
                return;
            }
            _log.Info("Updating local database...");
            using (CPerSmtp_DBHandler db = new CDBFactory(SetupType.Centralized_Slave).GetPerimeterSmtpServerDB())
            {
                if (!db.Init(CHelper.GetConfigDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< DeleteFromSlavePerimterSMTP()");
                    return;
                }
                if (!db.Delete(psContract.PerimeterSmtpServers))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< DeleteFromSlavePerimterSMTP()");
                    return;
                }
            }
            _log.Info("Updating local database...SUCCESS");
            if (state == TimeStampState.New)
            {
                _log.Info("Updating local timestamp...");
                if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.PerimeterSMTP, psContract.NewUpdateDate))
                    _log.Info("Updating local timestamp...SUCCESS");
                else
                    _log.Error("Updating local timestamp...FAILED");
            }
            _log.Info("<< DeleteFromSlavePerimterSMTP()");
        }

        /// <summary>
        /// Master-side handler for a change to the single specified server (OnlySmtpServer) rather
        /// than to the server list. It follows the same path as DeleteFromMasterPerimeterSMTP and
        /// queues Update actions.
        /// </summary>
        public void UpdateToMasterPerimeterSMTP(PSContract psContract)
        {
            _log.Info(">> UpdateToMasterPerimeterSMTP(List size [{0}])", psContract.PerimeterSmtpServers.Count);
            if (!CHelper.GetMasterServer().ConfigurationSync.IsPerimeterSmtpServersEnabled)
            {
                _log.Info("Perimter SMTP Server is disabled...returning");
                _log.Info("<< UpdateToMasterPerimeterSMTP()");
                return;
            }

            string sender = psContract.SenderMachineName.ToLowerInvariant();
            string me = Environment.MachineName.ToLowerInvariant();
            psContract.OldUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.PerimeterSMTP);
            if (!CHelper.IsServerNameEqualToMachineName(sender, me))
            {
                using (CPerSmtp_DBHandler db = new CDBFactory(SetupType.Centralized_Slave).GetPerimeterSmtpServerDB())
                {
                    if (!db.Init(CHelper.GetConfigDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }
                    // Update takes the single OnlySmtpServer value, not the PerimeterSmtpServers
                    // list that the add and delete paths use.
                    if (!db.Update(psContract.OnlySmtpServer))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }

                    _log.Info("Successfully added to local db");
                }
                TimeStampState state = ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.PerimeterSMTP, psContract.NewUpdateDate);
                if (state == TimeStampState.Obsolete)
                {
                    _log.Info("Updating local timestamp...");
                    if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.PerimeterSMTP, psContract.NewUpdateDate))
                        _log.Info("Updating local timestamp...SUCCESS");
                    else
                        _log.Error("Updating local timestamp...FAILED");
                }
            }

            foreach (CentralizationHost ch in
                CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (CHelper.IsServerNameEqualToMachineName(ch.Server, me)
                    || CHelper.IsServerNameEqualToMachineName(ch.Server, sender))
                    continue;

                _log.Info("Scheduling tx for [{0}]", ch.Server);

                CMultiNodeHandler.AddEntry(psContract, Module.PerimeterSMTP, MultiNodeAction.Update, ch.Server, psContract.NewUpdateDate, psContract.OldUpdateDate);               
            }

            _log.Info("<< UpdateToMasterPerimeterSMTP()");
        }

        /// <summary>
        /// Slave-side counterpart of UpdateToMasterPerimeterSMTP. It applies OnlySmtpServer under
        /// the same timestamp rules as AddToSlavePerimeterSMTP.
        /// </summary>
        public void UpdateToSlavePerimeterSMTP(PSContract psContract)
        {
            _log.Info(">> UpdateToSlavePerimeterSMTP()");
            if (!CHelper.GetMasterServer().ConfigurationSync.IsPerimeterSmtpServersEnabled)
            {
                _log.Info("Perimeter SMTP Server is disabled...returning");
                _log.Info("<< UpdateToSlavePerimeterSMTP()");
                return;
            }

            TimeStampState state = ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.PerimeterSMTP, psContract.OldUpdateDate);
            if (state == TimeStampState.Obsolete)
            {
                _log.Warn("Local timestamp is smaller then the ops timestamp...forcing a full download.");
                _log.Info("<< UpdateToSlavePerimeterSMTP()");
                System.Threading.Thread threadFullDownload = new System.Threading.Thread(() => LogDownloadFailure(InitializePerimeterSMTPDownload));
                threadFullDownload.Start();
                return;
            }
            _log.Info("Updating local database...");
            using (CPerSmtp_DBHandler db = new CDBFactory(SetupType.Centralized_Slave).GetPerimeterSmtpServerDB())
            {
                if (!db.Init(CHelper.GetConfigDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< UpdateToSlavePerimeterSMTP()");
                    return;
                }
                if (!db.Update(psContract.OnlySmtpServer))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< UpdateToSlavePerimeterSMTP()");
                    return;
                }
            }
            _log.Info("Updating local database...SUCCESS");
            if (state == TimeStampState.New)
            {
                _log.Info("Updating local timestamp...");
                if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.PerimeterSMTP, psContract.NewUpdateDate))
                    _log.Info("Updating local timestamp...SUCCESS");
                else
                    _log.Error("Updating local timestamp...FAILED");
            }
            _log.Info("<< UpdateToSlavePerimeterSMTP()");
        }

        /// <summary>
        /// Full resync of the perimeter SMTP data from the master. It is started on a background
        /// thread by the slave handlers whenever their timestamp state is Obsolete.
        /// </summary>
        public void InitializePerimeterSMTPDownload()
        {
            _log.Info(">> InitializePerimterSMTPDownload()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsPerimeterSmtpServersEnabled)
            {
                _log.Info("Perimter SMTP Server is disabled...returning");
                _log.Info("<< InitializePerimterSMTPDownload()");
                return;
            }

            CentralizationObj centralizationObject = CHelper.GetMasterServer();
            _log.Info("Connecting to master server...");
            ChannelFactory<ISynchronizedConfiguration> fc = CHelper.BuildChannelFactory(
                centralizationObject.MultiNodeSetup.MasterServer, Convert.ToInt32(centralizationObject.MultiNodeSetup.RemotePort));

            using (WcfClientChannel<ISynchronizedConfiguration> client = fc.GetClientChannel())
            {
                ISynchronizedConfiguration proxy = client.Channel;

                // The master's total row count is fetched first, and the paging loop below stops
                // once pages cover it.
                int domainsSize = proxy.GetPerimeterSMTPSizeFromMaster();
                // This is the default DateTime. When the count is 0, the loop never runs, and this
                // value is what reaches UpdateLocalTimestamp.
                DateTime newUpdateDate = new DateTime();
                ChunkSize cs = new ChunkSize() { PageNumber = 1, PageSize = Cfg.BatchSize };

                _log.Info("Retrieving local domain...");

                using (CPerSmtp_DBHandler db = new CDBFactory(SetupType.Centralized_Slave).GetPerimeterSmtpServerDB())
                {
                    db.Init(CHelper.GetConfigDBPath());
                    // Pages are numbered from 1. Example: a count of 250 with a batch size of 100
                    // requests pages 1, 2 and 3 (offsets 0, 100, 200), and stops at page 4 because
                    // 300 is not below 250.
                    while ((cs.PageNumber - 1) * cs.PageSize < domainsSize)
                    {
                        PSContract psContract = proxy.GetPerimeterSMTPFromMaster(cs);

                        db.AddOrUpdate(psContract.PerimeterSmtpServers);
                        // The specified server is written again with every page; the master fills
                        // it from GetSpecifiedServer on each page request.
                        db.Update(psContract.OnlySmtpServer);
                        // Only the stamp from the last page fetched is kept and stored below.
                        newUpdateDate = psContract.NewUpdateDate;

                        ++cs.PageNumber;
                    }
                }

                _log.Info("Retrieving local domain...SUCCESS");
                _log.Info("Updating local timestamp...");
                // The local stamp is set to the master's stamp at the time of the last page, so
                // later incremental changes are compared from that point.
                if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.PerimeterSMTP, newUpdateDate))
                    _log.Info("Updating local timestamp...SUCCESS");
                else
                    _log.Error("Updating local timestamp...FAILED");

                _log.Info("<< InitializePerimterSMTPDownload()");
            }
        }

        /// <summary>
        /// Served by the master to slaves starting a full download. It returns 0 when the feature
        /// is off or the database fails to initialize, which makes the caller's paging loop request
        /// nothing.
        /// </summary>
        public int GetPerimeterSMTPSizeFromMaster()
        {
            _log.Info(">> GetPerimterSMTPSizeFromMaster()");
            if (!CHelper.GetMasterServer().ConfigurationSync.IsPerimeterSmtpServersEnabled)
            {
                _log.Info("Perimter SMTP Server is disabled...returning");
                _log.Info("<< GetPerimterSMTPSizeFromMaster()");
                return 0;
            }
            int psSize = 0;

            using (CPerSmtp_DBHandler db = new CDBFactory(SetupType.Centralized_Slave).GetPerimeterSmtpServerDB())
            {
                if (db.Init(CHelper.GetConfigDBPath()))
                {
                    psSize = db.GetPerimtersTotal();
                }
            }

            _log.Info("Perimter SMTP Server Size [{0}]", psSize);
            _log.Info("<< GetPerimterSMTPSizeFromMaster()");
            return psSize;
        }

        /// <summary>
        /// Served by the master for one page of a full download. It does not check the feature
        /// flag.
        /// </summary>
        public PSContract GetPerimeterSMTPFromMaster(ChunkSize cs)
        {
            _log.Info(">> GetPerimterSMTPFromMaster");
            _log.Info("Requesting Page [{0}]", cs.PageNumber);
            _log.Info("Page Size [{0}]", cs.PageSize);

            PSContract psContract = new PSContract();
            // The stamp is read before the rows, so the page is labelled with the master's
            // timestamp at request time.
            psContract.NewUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.PerimeterSMTP);
            using (CPerSmtp_DBHandler db = new CDBFactory(SetupType.Centralized_Slave).GetPerimeterSmtpServerDB())
            {
                db.Init(CHelper.GetConfigDBPath());
                // PageNumber is used as given; the callers in this class number pages from 1.
                psContract.PerimeterSmtpServers = db.GetPerimeterSMTPServer(cs.PageNumber, cs.PageSize);
                psContract.OnlySmtpServer = db.GetSpecifiedServer();
            }

            _log.Info("<< GetPerimterSMTPFromMaster");
            return psContract;
        }

        /// <summary>
        /// Pushes this node's whole perimeter SMTP list to the master in Cfg.BatchSize pages,
        /// through the master's AddToMasterPerimeterSMTP.
        /// </summary>
        public void SendPerimeterSMTPToMaster()
        {
            _log.Info(">> SendPerimterSMTPToMaster()");
            if (!CHelper.GetMasterServer().ConfigurationSync.IsPerimeterSmtpServersEnabled)
            {
                _log.Info("Perimter SMTP Server is disabled...returning");
                _log.Info("<< SendPerimterSMTPToMaster()");
                return;
            }

            CentralizationObj centralizationObject = CHelper.GetMasterServer();
            _log.Info("Connecting to master server...");

            ChannelFactory<ISynchronizedConfiguration> fc = CHelper.BuildChannelFactory(
                centralizationObject.MultiNodeSetup.MasterServer, Convert.ToInt32(centralizationObject.MultiNodeSetup.RemotePort));

            using (WcfClientChannel<ISynchronizedConfiguration> client = fc.GetClientChannel())
            {
                ISynchronizedConfiguration proxy = client.Channel;
                using (CPerSmtp_DBHandler allDb = new CDBFactory(SetupType.Centralized_Slave).GetPerimeterSmtpServerDB())
                {
                    // Any exception while reading or sending is logged and ends the push; pages
                    // not yet sent are skipped, and the channel is still disposed by the outer
                    // using.
                    try
                    {
                        allDb.Init(CHelper.GetConfigDBPath());
                        int size = allDb.GetPerimtersTotal();
                        _log.Info("Perimeter SMTP Size: [{0}]", size);
                        int page = 0;
                        // The post-increment tests the old value and then moves page to the next
                        // number, so requests are 1-based. Example: size 250 and batch 100 send
                        // pages 1, 2 and 3; the fourth test, 300 < 250, fails.
                        while (page++ * Cfg.BatchSize < size)
                        {
                            PSContract psContract = new PSContract();
                            psContract.PerimeterSmtpServers = allDb.GetPerimeterSMTPServer(page, Cfg.BatchSize);
                            // Each page carries the same specified server alongside its slice of
                            // the list.
                            psContract.OnlySmtpServer = allDb.GetSpecifiedServer();

                            proxy.AddToMasterPerimeterSMTP(psContract);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Error while sending global local domain to master. Error Message: {0}", ex.Message);
                        _log.Error("Full Error Details: {0}", ex.ToString());
                    }
                }

                _log.Info("<< SendPerimterSMTPToMaster()");
            }
        }
        #endregion Perimeter SMTP

        /// <summary>
        /// Full resync of the global whitelist from the master. It is guarded by TrxMonitor, so the
        /// same machine normally runs only one such download for the GWL module at a time.
        /// </summary>
        public void InitializeGlobalWhitelistDownload()
        {
            _log.Info(">> InitializeGlobalWhitelistDownload()");
            if (!CHelper.GetMasterServer().ConfigurationSync.IsGlobalWLEnabled)
            {
                _log.Info("Global Whitelist is disabled...returning");
                _log.Info("<< InitializeGlobalWhitelistDownload()");
                return;
            }

            // The method returns only when BeginUpdateSlave fails and FirstTimeSyncReady is true.
            // Before the first sync is ready, it goes on even when BeginUpdateSlave fails. This
            // return comes before the try, so EndUpdateSlave is not called on this path.
            if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.GWL) && TrxMonitor.FirstTimeSyncReady)
            {
                _log.Info("Another full update is running...returning");
                _log.Info("<< InitializeGlobalWhitelistDownload()");
                return;
            }

            CentralizationObj centralizationObject = CHelper.GetMasterServer();
            _log.Info("Connecting to master server");
            ChannelFactory<ISynchronizedConfiguration> fc = CHelper.BuildChannelFactory(
                centralizationObject.MultiNodeSetup.MasterServer, Convert.ToInt32(centralizationObject.MultiNodeSetup.RemotePort));

            // The finally block releases the TrxMonitor slot on every path after this point,
            // including the early return in the inner catch and any exception from the channel.
            try
            {
            using (WcfClientChannel<ISynchronizedConfiguration> client = fc.GetClientChannel())
            {
                ISynchronizedConfiguration proxy = client.Channel;

                int totalGWLEntries = proxy.GetGlobalWhitelistSizeFromMaster();
                // This value stays MinValue when the master reports no entries.
                DateTime newUpdateDate = DateTime.MinValue;
                ChunkSize cs = new ChunkSize() { PageNumber = 1, PageSize = Cfg.BatchSize };

                _log.Info("Retrieving global whitelist...");

                using (CGWL_DBHandler db = new CDBFactory(SetupType.Centralized_Slave).GetGlobalWhitelistDB())
                {
                    try
                    {
                        db.Init(CHelper.GetControlListDBPath());
                        // The first page is always requested, because it also carries the
                        // whitelist's enabled flag; that flag is stored even when there are no
                        // entries.
                        GWContract g = proxy.GetGlobalWhitelistFromMaster(cs);
                        db.Update(g.IsGlobalWhitelistEnabled);

                        // With zero entries, only the enabled flag is written and the entries of
                        // page 1 are ignored.
                        if (totalGWLEntries > 0)
                        {
                            db.AddOrUpdate(g.AllGlobalWhitelist);
                            newUpdateDate = g.NewUpdateDate;
                            cs.PageNumber++;
                            // The loop starts from page 2, because page 1 was applied above.
                            // Example: 250 entries with a batch size of 100 fetch pages 2 and 3
                            // here.
                            while ((cs.PageNumber - 1) * cs.PageSize < totalGWLEntries)
                            {
                                g = proxy.GetGlobalWhitelistFromMaster(cs);

                                db.AddOrUpdate(g.AllGlobalWhitelist);
                                newUpdateDate = g.NewUpdateDate;
                                cs.PageNumber++;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Returning from the catch skips the timestamp update, so a partly applied
                        // download does not move the local stamp. The finally block still ends the
                        // TrxMonitor update.
                        _log.Error("A problem occurred while getting the configuration for Autowhitelist. Ex: {0}", ex);
                        _log.Info("<< InitializeGlobalWhitelistDownload()");
                        return;
                    }
                }

                _log.Info("Updating local timestamp...");

                // The result is not checked here. When there are no entries, the stamp written is
                // DateTime.MinValue.
                ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.GWL, newUpdateDate);

                _log.Info("<< InitializeGlobalWhitelistDownload()");
            }
            }
            finally
            {
                TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.GWL);
            }
        }
    }
}
