/*
 * Synchronizes local domain rules, and adds perimeter SMTP servers, across a master and its nodes.
 * The master reports its rule count and serves pages of rules, applies changes sent by a node to
 * its own database, and queues the same change for every other host, setting OldUpdateDate to the
 * master's timestamp from before the change. A node applies a queued change only when its own
 * timestamp is not older than that OldUpdateDate; otherwise it starts a full download, which pulls
 * the master's rules one at a time. Full downloads and full uploads sit between
 * TrxMonitor.BeginUpdateSlave and EndUpdateSlave, and the node's incremental handlers check
 * TrxMonitor before they write.
 */
namespace ZalriNia.CentralizedConfiguration
{
    using MEC.Configuration.Base;
    using ZalriNia.ControlLists;
    using ZalriNia.ControlLists.LocalDomain;
    using ZalriNia.ControlLists.PerimeterSmtp;
    using ZalriNia.Logger;
    using ZalriNia.Utilities.WCF;
    using System;
    using System.ServiceModel;
    using System.Threading;

    public partial class SynchronizedConfiguration : ISynchronizedConfiguration
    {
        #region Local Domains

        /// <summary>
        /// Master side of a full download: a node calls this first, and the count it gets back sets
        /// how many pages it then requests through GetLocalDomainRuleFromMaster.
        /// </summary>
        public int GetLocalDomainRuleSizeFromMaster()
        {
            _log.Info(">> GetLocalDomainRuleSizeFromMaster()");

            // When local domain sync is disabled, 0 is returned, so a node's download loop runs
            // zero times and writes nothing.
            if (!CHelper.GetMasterServer().ConfigurationSync.IsLocalDomainsEnabled)
            {
                _log.Info("General Settings is disabled...returning");
                _log.Info("<< GetLocalDomainRuleSizeFromMaster()");
                return 0;
            }

            int iSize = 0;

            using (CLclDom_DBHandler oDBHandler =
                new CDBFactory(SetupType.ServerSide).GetLocalDomainDB())
            {
                // If Init fails, iSize stays 0 and the caller cannot tell this apart from an empty
                // table.
                if (oDBHandler.Init(CHelper.GetAvapicfgDBPath()))
                {
                    iSize = oDBHandler.GetLocalDomainsTotal();
                }
            }

            _log.Info("LocalDomainRule Size [{0}]", iSize);
            _log.Info("<< GetLocalDomainRuleSizeFromMaster()");

            return iSize;
        }

        /// <summary>
        /// Serves one page of rules using the caller's PageNumber and PageSize; the node downloader
        /// always asks with PageSize 1 and page numbers starting at 1.
        /// </summary>
        public LDContract GetLocalDomainRuleFromMaster(ChunkSize cs)
        {
            _log.Info(">> GetLocalDomainRuleFromMaster");

            _log.Info("Requesting Page [{0}]", cs.PageNumber);
            _log.Info("Page Size [{0}]", cs.PageSize);

            LDContract stContract = new LDContract();

            // The master's current timestamp is taken before the page is read, and the downloader
            // saves the value from the last page it receives as its own timestamp.
            stContract.NewUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.LocalDomain);
            using (CLclDom_DBHandler oDBHandler =
                new CDBFactory(SetupType.ServerSide).GetLocalDomainDB())
            {
                oDBHandler.Init(CHelper.GetAvapicfgDBPath());
                stContract.LocalDomains = oDBHandler.GetLocalDomain(cs.PageNumber, cs.PageSize);
            }

            _log.Info("<< GetLocalDomainRuleFromMaster");

            return stContract;
        }

        /// <summary>
        /// Master handler for added or updated rules sent by a node, or sent to itself by the
        /// master's own upload.
        /// </summary>
        public void AddToMasterLocalDomainRule(LDContract stContract)
        {
            // Logging runs for every entry before the enabled check, so entries are logged even
            // when the call then does nothing.
            foreach (MELocalDomain LDRule in stContract.LocalDomains)
            {
                _log.Info(">> AddToMasterLocalDomainRule(Rule Name [{0}])", LDRule.Entry);
            }

            if (!CHelper.GetMasterServer().ConfigurationSync.IsLocalDomainsEnabled)
            {
                _log.Info("General Settings is disabled...returning");
                _log.Info("<< AddToMasterLocalDomainRule()");
                return;
            }

            // Both names are lowercased so the host comparisons below do not depend on letter
            // case.
            string sSenderMachineName = stContract.SenderMachineName.ToLowerInvariant();
            string sMachineName = Environment.MachineName.ToLowerInvariant();

            // Whatever OldUpdateDate the sender supplied is replaced by the master's timestamp
            // from before this change. Other hosts compare their own timestamp with this value to
            // see whether they missed an earlier change.
            stContract.OldUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.LocalDomain);


            // When the sender is this machine, the rules are already stored here, so the database
            // write and timestamp update are skipped; the fan-out to other hosts below still runs.
            if (!CHelper.IsServerNameEqualToMachineName(sSenderMachineName, sMachineName))
            {
                using (CLclDom_DBHandler oDBHandler =
                    new CDBFactory(SetupType.ServerSide).GetLocalDomainDB())
                {
                    if (!oDBHandler.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    // Any failure here returns before the fan-out loop, so no other host is
                    // scheduled for a change the master did not store.
                    if (!oDBHandler.AddOrUpdate(stContract.LocalDomains))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                }

                CsForceRefresh();

                /* The saved timestamp is ONLY updated if the new is newer than the local one */
                TimeStampState state =
                    ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.LocalDomain, stContract.NewUpdateDate);
                // LESS means the local timestamp is older than the sender's NewUpdateDate. For
                // example, with local 10:00 and new 10:05 the local value becomes 10:05; with
                // local 10:07 it stays at 10:07.
                if (state == TimeStampState.LESS)
                {
                    _log.Info("Updating local timestamp...");

                    if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.LocalDomain, stContract.NewUpdateDate))
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                        _log.Error("Updating local timestamp...FAILED");
                }

                _log.Info("Successfully added to local db");
            }

            // Every configured host except this machine and the sender gets the change queued; the
            // sender already has it.
            foreach (CentralizationHost host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (!CHelper.IsServerNameEqualToMachineName(host.Server, sMachineName) &&
                    !CHelper.IsServerNameEqualToMachineName(host.Server, sSenderMachineName))
                {
                    _log.Info("Scheduling tx for [{0}]", host.Server);

                    // Both dates travel with the queued entry, so each receiving node can run the
                    // OldUpdateDate check in AddToSlaveLocalDomainRule.
                    CMultiNodeHandler.AddEntry(stContract.LocalDomains, Module.LocalDomain,
                                               MultiNodeAction.ADD,
                                               host.Server, stContract.NewUpdateDate, stContract.OldUpdateDate);
                }
            }

            _log.Info("<< AddToMasterLocalDomainRule()");
        }

        /// <summary>
        /// Node handler for a change the master relays. It applies the rules and moves the local
        /// timestamp forward only when it was level with the master's state before the change.
        /// </summary>
        public void AddToSlaveLocalDomainRule(LDContract stContract)
        {
            // A full download is writing the same table, so the change is refused with an
            // exception instead of being applied alongside it.
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.LocalDomain))
            {
                throw new Exception("A full update is running");
            }

            foreach (MELocalDomain LDRule in stContract.LocalDomains)
            {
                _log.Info(">> AddToSlaveLocalDomainRule(Rule Name [{0}])", LDRule.Entry);
            }

            if (!CHelper.GetMasterServer().ConfigurationSync.IsLocalDomainsEnabled)
            {
                _log.Info("General Settings is disabled...returning");
                _log.Info("<< AddToSlaveLocalDomainRule()");
                return;
            }

            // The local timestamp is compared with the master's timestamp from before this change,
            // not with the new one.
            TimeStampState eRet =
                ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.LocalDomain, stContract.OldUpdateDate);

            // LESS means this node is behind the master's state before the change, so it missed at
            // least one earlier change. The incoming rules are not applied; the full download is
            // expected to bring the node level with the master.
            if (eRet == TimeStampState.LESS)
            {
                _log.Warn("Local timestamp is smaller then the old timestamp...forcing a full download.");

                _log.Info("<< AddToSlaveLocalDomainRule()");
                // The download runs on its own thread, so this call returns at once. While the
                // download runs, TrxMonitor reports a full update and later relayed changes throw
                // at the top of this method.
                Thread trdLocalDomain = new Thread(InitializeLocalDomainRuleDownload);
                trdLocalDomain.Start();
                return;
            }

            _log.Info("Updating local database...");

            using (CLclDom_DBHandler oDBHandler =
                new CDBFactory(SetupType.ServerSide).GetLocalDomainDB())
            {
                if (!oDBHandler.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< AddToSlaveLocalDomainRule()");
                    return;
                }

                if (!oDBHandler.AddOrUpdate(stContract.LocalDomains))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< AddToSlaveLocalDomainRule()");
                    return;
                }
            }
            // Each handler for local domain rules calls CsForceRefresh after a successful database
            // write and before touching the timestamp.
            CsForceRefresh();
            /* The saved timestamp is ONLY updated if the timestamps are equal */

            _log.Info("Updating local database...SUCCESS");

            // EQUAL: local 10:00 and old 10:00 moves the local value to NewUpdateDate, for example
            // 10:05. GREATER: the rules are still written, but the newer local timestamp is kept.
            if (eRet == TimeStampState.EQUAL)
            {
                _log.Info("Updating local timestamp...");
                if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.LocalDomain, stContract.NewUpdateDate))
                {
                    _log.Info("Updating local timestamp...SUCCESS");
                }
                else
                    _log.Error("Updating local timestamp...FAILED");
            }

            _log.Info("<< AddToSlaveLocalDomainRule()");
        }

        /// <summary>
        /// Master handler for deletions. It follows the same steps as AddToMasterLocalDomainRule,
        /// with Delete in place of AddOrUpdate and the DELETE action queued for other hosts.
        /// </summary>
        public void DeleteFromMasterLocalDomainRule(LDContract stContract)
        {
            foreach (MELocalDomain LDRule in stContract.LocalDomains)
            {
                _log.Info(">> DeleteFromMasterLocalDomainRule(Rule Name [{0}])", LDRule.Entry);
            }

            if (!CHelper.GetMasterServer().ConfigurationSync.IsLocalDomainsEnabled)
            {
                _log.Info("General setting is disabled...returning");
                _log.Info("<< DeleteFromMasterLocalDomainRule()");
                return;
            }

            string sSenderMachineName = stContract.SenderMachineName.ToLowerInvariant();
            string sMachineName = Environment.MachineName.ToLowerInvariant();

            // The master's timestamp from before the deletion becomes OldUpdateDate for the
            // receiving nodes.
            stContract.OldUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.LocalDomain);

            if (!CHelper.IsServerNameEqualToMachineName(sSenderMachineName, sMachineName))
            {
                using (CLclDom_DBHandler oDBHandler =
                    new CDBFactory(SetupType.ServerSide).GetLocalDomainDB())
                {
                    if (!oDBHandler.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    // A failed delete returns before the fan-out, so no host is told to delete
                    // rules the master still holds.
                    if (!oDBHandler.Delete(stContract.LocalDomains))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }

                    _log.Info("Successfully deleted from local db");
                }

                CsForceRefresh();
                /* The saved timestamp is ONLY updated if the new is newer than the local one */
                TimeStampState state =
                    ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.LocalDomain, stContract.NewUpdateDate);
                if (state == TimeStampState.LESS)
                {
                    _log.Info("Updating local timestamp...");

                    if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.LocalDomain, stContract.NewUpdateDate))
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                        _log.Error("Updating local timestamp...FAILED");
                }
            }

            foreach (CentralizationHost host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (!CHelper.IsServerNameEqualToMachineName(host.Server, sMachineName) &&
                    !CHelper.IsServerNameEqualToMachineName(host.Server, sSenderMachineName))
                {
                    _log.Info("Scheduling tx for [{0}]", host.Server);

                    CMultiNodeHandler.AddEntry(stContract.LocalDomains, Module.LocalDomain,
                                               MultiNodeAction.DELETE,
                                               host.Server, stContract.NewUpdateDate, stContract.OldUpdateDate);
                }
            }

            _log.Info("<< DeleteFromMasterLocalDomainRule()");
        }

        /// <summary>
        /// Node handler for relayed deletions, with the same timestamp rules as
        /// AddToSlaveLocalDomainRule.
        /// </summary>
        public void DeleteFromSlaveLocalDomainRule(LDContract stContract)
        {
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.LocalDomain))
            {
                // This handler throws InvalidOperationException here, where the add handler throws
                // a plain Exception.
                throw new InvalidOperationException("A full update is running");
            }

            foreach (MELocalDomain LDRule in stContract.LocalDomains)
            {
                _log.Info(">> DeleteFromSlaveLocalDomainRule(Rule Name [{0}])", LDRule.Entry);
            }

            if (!CHelper.GetMasterServer().ConfigurationSync.IsLocalDomainsEnabled)
            {
                _log.Info("General settings is disabled...returning");
                _log.Info("<< DeleteFromSlaveLocalDomainRule()");
                return;
            }
            TimeStampState eRet =
                ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.LocalDomain, stContract.OldUpdateDate);

            // A node that is behind the old timestamp skips the delete and starts a full download
            // in the background.
            if (eRet == TimeStampState.LESS)
            {
                _log.Warn("Local timestamp is smaller then the old timestamp...forcing a full download.");

                _log.Info("<< DeleteFromSlaveLocalDomainRule()");
                Thread trdLocalDomain = new Thread(InitializeLocalDomainRuleDownload);
                trdLocalDomain.Start();
                return;
            }

            _log.Info("Updating local database...");

            using (CLclDom_DBHandler oDBHandler =
                new CDBFactory(SetupType.ServerSide).GetLocalDomainDB())
            {
                if (!oDBHandler.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< DeleteFromSlaveLocalDomainRule()");
                    return;
                }

                if (!oDBHandler.Delete(stContract.LocalDomains))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< DeleteFromSlaveLocalDomainRule()");
                    return;
                }
            }
            CsForceRefresh();
            _log.Info("Updating local database...SUCCESS");

            /* The saved timestamp is ONLY updated if the timestamps are equal */
            if (eRet == TimeStampState.EQUAL)
            {
                _log.Info("Updating local timestamp...");
                if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.LocalDomain, stContract.NewUpdateDate))
                {
                    _log.Info("Updating local timestamp...SUCCESS");
                }
                else
                    _log.Error("Updating local timestamp...FAILED");
            }

            _log.Info("<< DeleteFromSlaveLocalDomainRule()");
        }

        /// <summary>
        /// Pulls every local domain rule from the master over WCF into the local database, then
        /// saves the master's timestamp as the local one. It runs on a background thread after a
        /// failed timestamp check, and it can also be called directly.
        /// </summary>
        public void InitializeLocalDomainRuleDownload()
        {
            _log.Info(">> InitializeLocalDomainRuleDownload()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsLocalDomainsEnabled)
            {
                _log.Info("Local domains synchronization is disabled...returning");
                _log.Info("<< InitializeLocalDomainRuleDownload()");
                return;
            }

            /* Set this module to full download state */
            if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.LocalDomain) &&
                TrxMonitor.FirstTimeSyncReady)
            {
                // Reached only when BeginUpdateSlave fails and FirstTimeSyncReady is true. Before
                // first-time sync is ready, the download goes ahead even if BeginUpdateSlave
                // returned false. Returning here skips the finally, so EndUpdateSlave is not
                // called.
                _log.Info("Another full update is running...returning");
                _log.Info("<< InitializeLocalDomainRuleDownload()");
                return;
            }

            // Each exit from this block, including the early return on a database Init failure,
            // runs the finally and calls EndUpdateSlave.
            try
            {
            /* Connect to master server */
            CentralizationObj master = CHelper.GetMasterServer();
            _log.Info("Connecting to master server...");
            // Convert.ToInt32 throws if RemotePort is not numeric; the catch below logs that and
            // the finally still ends the update state.
            ChannelFactory<ISynchronizedConfiguration> oChannelFactory =
                CHelper.BuildChannelFactory(master.MultiNodeSetup.MasterServer,
                                            Convert.ToInt32(master.MultiNodeSetup.RemotePort));
            using (
                WcfClientChannel<ISynchronizedConfiguration> clientChannel =
                    oChannelFactory.GetClientChannel())
            {
                ISynchronizedConfiguration contractClient = clientChannel.Channel;

                // The master returns 0 when its own sync setting is off, which leaves the loop
                // below with nothing to fetch.
                int iSize = contractClient.GetLocalDomainRuleSizeFromMaster();
                // Stays at the default DateTime, which is DateTime.MinValue, unless at least one
                // page is fetched.
                DateTime timestamp = new DateTime();
                ChunkSize chunkSize = new ChunkSize();
                chunkSize.PageNumber = 1;
                // A page size of 1 means each remote call brings one rule, so the page number is
                // also the rule's position.
                chunkSize.PageSize = 1;

                _log.Info("Local domains engine...");

                using (CLclDom_DBHandler oDBHandler =
                    new CDBFactory(SetupType.ServerSide).GetLocalDomainDB())
                {
                    if (!oDBHandler.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        _log.Info("<< InitializeLocalDomainRuleDownload()");
                        return;
                    }
                    // With iSize 3, pages 1, 2 and 3 are fetched; before page 4 the test 3 < 3
                    // fails and the loop ends.
                    while ((chunkSize.PageNumber - 1) * chunkSize.PageSize < iSize)
                    {
                        LDContract localDomainContract = contractClient.GetLocalDomainRuleFromMaster(chunkSize);

                        // A failed write returns with the earlier pages already stored and the
                        // local timestamp unchanged.
                        if (!oDBHandler.AddOrUpdate(localDomainContract.LocalDomains))
                        {
                            _log.Error("Failed to update database with new list...returning");
                            _log.Info("<< InitializeLocalDomainRuleDownload()");
                            return;
                        }
                        // Only the timestamp from the last page is kept, and that value is what
                        // gets saved as the local timestamp.
                        timestamp = localDomainContract.NewUpdateDate;
                        chunkSize.PageNumber++;
                    }
                }

                CsForceRefresh();

                _log.Info("Retrieving Local domains engine...SUCCESS");

                _log.Info("Updating local timestamp...");
                // When the master reported 0 rules, the saved value is DateTime.MinValue.
                if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.LocalDomain, timestamp))
                {
                    _log.Info("Updating local timestamp...SUCCESS");
                }
                else
                    _log.Error("Updating local timestamp...FAILED");

                _log.Info("<< InitializeLocalDomainRuleDownload()");
            }
            }
            catch (Exception e)
            {
                _log.Error("Error while retrieving local domains from master. Error Message: {0}",
                           e.Message);
                _log.Error("Full Error Details: {0}", e.ToString());
            }
            finally
            {
                TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.LocalDomain);
            }
        }

        /// <summary>
        /// Pushes every local rule to the master, one AddToMasterLocalDomainRule call per rule. The
        /// master then stores each rule and queues it for the other hosts.
        /// </summary>
        public void SendLocalDomainRuleToMaster()
        {
            _log.Info(">> SendLocalDomainRuleToMaster()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsLocalDomainsEnabled)
            {
                _log.Info("Local domains is disabled...returning");
                _log.Info("<< SendLocalDomainRuleToMaster()");
                return;
            }

            /* Set this module to full download state */
            if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.LocalDomain) &&
                TrxMonitor.FirstTimeSyncReady)
            {
                // Same condition as in InitializeLocalDomainRuleDownload: the upload is skipped
                // only when BeginUpdateSlave fails after first-time sync is ready, and
                // EndUpdateSlave is not called.
                _log.Info("Another full update is running...returning");
                _log.Info("<< SendLocalDomainRuleToMaster()");
                return;
            }

            try
            {
            /* Connect to master server */
            CentralizationObj master = CHelper.GetMasterServer();
            _log.Info("Connecting to master server...");
            ChannelFactory<ISynchronizedConfiguration> oChannelFactory =
                CHelper.BuildChannelFactory(master.MultiNodeSetup.MasterServer,
                                            Convert.ToInt32(master.MultiNodeSetup.RemotePort));
            using (
                WcfClientChannel<ISynchronizedConfiguration> clientChannel =
                    oChannelFactory.GetClientChannel())
            {
                ISynchronizedConfiguration contractClient = clientChannel.Channel;

                using (CLclDom_DBHandler oDBHandler =
                    new CDBFactory(SetupType.ServerSide).GetLocalDomainDB())
                {
                    try
                    {
                        oDBHandler.Init(CHelper.GetAvapicfgDBPath());

                        // The local count sets the number of single-rule calls made to the master.
                        int iSize = oDBHandler.GetLocalDomainsTotal();
                        _log.Info("Local domains Size: [{0}]", iSize);

                        int i = 0;

                        /* We create the contract and send it */
                        while (i++ < iSize)
                        {
                            // The post-increment makes i run from 1 to iSize inside the loop. With
                            // iSize 2, the pages read are 1 and 2, and the test 2 < 2 then ends
                            // the loop.
                            LDContract stContract = new LDContract();

                            /* One entry at a time */
                            stContract.LocalDomains = oDBHandler.GetLocalDomain(i, 1);
                            // Each rule carries this node's current timestamp as NewUpdateDate.
                            // The master moves its own timestamp only when this value is newer
                            // than its own.
                            stContract.NewUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.LocalDomain);
                            contractClient.AddToMasterLocalDomainRule(stContract);
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception stops the loop, so rules after the failing one are not
                        // sent. The error is logged here, the method returns normally and the
                        // finally still ends the update state.
                        _log.Error("Error while sending local domains to master. Error Message: {0}",
                                   e.Message);
                        _log.Error("Full Error Details: {0}", e.ToString());
                    }
                }

                _log.Info("<< SendLocalDomainRuleToMaster()");
            }
            }
            finally
            {
                TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.LocalDomain);
            }
        }
        #endregion
        #region Perimeter SMTP Server


        #region AddToMasterPerimeterSMTP

        /// <summary>
        /// Master handler for perimeter SMTP servers sent by a node. It follows the local domain
        /// add flow: write unless the sender is this machine, move the timestamp forward only when
        /// it is older, then queue the change for every other host.
        /// </summary>
        public void AddToMasterPerimeterSMTP(PSContract psContract)
        {
            _log.Info(">> AddToMasterPerimterSMTP(List size [{0}])", psContract.PerimeterSmtpServers.Count);

            if (!CHelper.GetMasterServer().ConfigurationSync.IsPerimeterSmtpServersEnabled)
            {
                _log.Info("Perimter SMTP Server is disabled...returning");
                _log.Info("<< AddToMasterPerimterSMTP()");
                return;
            }

            string sSenderMachineName = psContract.SenderMachineName.ToLowerInvariant();
            string sMachineName = Environment.MachineName.ToLowerInvariant();

            // The master's PerimeterSMTP timestamp from before this change is stored as
            // OldUpdateDate for the receiving hosts.
            psContract.OldUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.PerimeterSMTP);

            if (!CHelper.IsServerNameEqualToMachineName(sSenderMachineName, sMachineName))
            {
                using (CPerSmtp_DBHandler oDBHandler =
                    new CDBFactory(SetupType.ServerSide).GetPerimeterSmtpServerDB())
                {
                    // The perimeter SMTP list is stored in the database at GetConfigDBPath, not
                    // the one used for local domain rules.
                    if (!oDBHandler.Init(CHelper.GetConfigDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    if (!oDBHandler.AddOrUpdate(psContract.PerimeterSmtpServers))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }

                    _log.Info("Successfully added to local db");
                }
                /* The saved timestamp is ONLY updated if the new is newer than the local one */
                TimeStampState state =
                    ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.PerimeterSMTP, psContract.NewUpdateDate);
                if (state == TimeStampState.LESS)
                {
                    _log.Info("Updating local timestamp...");

                    if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.PerimeterSMTP, psContract.NewUpdateDate))
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                        _log.Error("Updating local timestamp...FAILED");
                }
            }

            foreach (CentralizationHost host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (!CHelper.IsServerNameEqualToMachineName(host.Server, sMachineName) &&
                    !CHelper.IsServerNameEqualToMachineName(host.Server, sSenderMachineName))
                {
                    _log.Info("Scheduling tx for [{0}]", host.Server);
                    // The whole contract is queued here, while the local domain handlers queue
                    // only the rule list.
                    CMultiNodeHandler.AddEntry(psContract, Module.PerimeterSMTP, MultiNodeAction.ADD,
                                               host.Server, psContract.NewUpdateDate, psContract.OldUpdateDate);
                }
            }

            _log.Info("<< AddToMasterPerimterSMTP()");
        }

        #endregion

        #endregion
    }
}
