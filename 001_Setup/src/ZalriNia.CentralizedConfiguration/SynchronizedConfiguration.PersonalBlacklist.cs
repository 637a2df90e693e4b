/*
 * Synchronizes the personal blacklist and keyword filtering rules between this node and the master
 * over the ISynchronizedConfiguration WCF contract, and reports the personal whitelist size.
 * Master-side handlers apply a received change to the local control-list database, then queue the
 * same contract through CMultiNodeHandler for every host except this machine and the sender.
 * Slave-side handlers compare the contract's OldUpdateDate with the local Module.AUTOWHITELIST
 * timestamp and either apply the change directly or start a full download in the background. Full
 * downloads and bulk sends to the master are bracketed by TrxMonitor.BeginUpdateSlave and
 * EndUpdateSlave for this machine and module, so they are not run alongside each other or
 * alongside incremental slave updates.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.ServiceModel;

using ZalriNia.Logger;

using MEC.Configuration.Base;
using MEC.ConfigurationServices;

using ZalriNia.Utilities.WCF;
using ZalriNia.ControlLists;
using ZalriNia.ControlLists.Personal.Blacklist;
using ZalriNia.ControlLists.Personal.Whitelist;
using ZalriNia.ControlLists.ContentFiltering.ContentChecking;

namespace ZalriNia.CentralizedConfiguration
{
    public partial class SynchronizedConfiguration : ISynchronizedConfiguration
    {
        #region ISynchronizedConfiguration Members

        #region Keyword Filtering Synchronized Functions

        /// <summary>
        /// See IPersonalWhitelistandBlacklist.cs for more details.
        /// </summary>
        public void SendKeywordFilteringToMaster()
        {
            // Pushes every local keyword filtering rule to the master, one rule per remote
            // AddToMasterKeywordFilteringRule call, provided keyword filtering sync is enabled on
            // the master configuration.
            _log.Info(">> SendKeywordFilteringToMaster()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsKeywordFilteringEnabled)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info("<< SendKeywordFilteringToMaster()");
                return;
            }

                // Continues if this call claimed the update slot, or if first-time sync is not yet
                // ready even though the slot is taken. Returns only when the slot is busy and
                // first-time sync is ready.
                if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.KEYWORD_FILTERING) && TrxMonitor.FirstTimeSyncReady)
                {
                    _log.Info("Another full update is running...returning");
                    _log.Info("<< SendKeywordFilteringToMaster()");
                    return;
                }

                CentralizationObj machineConfig = CHelper.GetMasterServer();

                _log.Info("Connecting to master server...");

                // From here on, the finally block always releases the TrxMonitor slot, including
                // when the port check below throws. It also does so when BeginUpdateSlave returned
                // false and the run continued because first-time sync was not ready.
                try
                {
                int port;

                // A non-numeric RemotePort throws out of the method before any channel is built;
                // the finally block still calls EndUpdateSlave.
                if (!int.TryParse(machineConfig.MultiNodeSetup.RemotePort, out port))
                {
                    throw new InvalidOperationException("Can not convert remote port to integer.");
                }

                ChannelFactory<ISynchronizedConfiguration> factory = CHelper.BuildChannelFactory(
                    machineConfig.MultiNodeSetup.MasterServer,
                    port
                    );

                using (WcfClientChannel<ISynchronizedConfiguration> channel = factory.GetClientChannel())
                {
                    ISynchronizedConfiguration channelProxy = channel.Channel;

                    // The database handler is disposed before the channel is disposed, because the
                    // using blocks are nested.
                    using (CContCheck_DBHandler dbHandler = new CDBFactory(SetupType.MULTI_NODE).GetKeywordFilteringDB())
                    {

                        try
                        {
                            dbHandler.Init(CHelper.GetAvapicfgDBPath()); 
                            
                            int numOfKF = dbHandler.GetNumberOfKeywordFilteringRules();
                            _log.Info("Keyword Filtering Size: [{0}]", numOfKF);

                            // The post-increment makes rowId run from 1 to numOfKF inclusive. For
                            // example, with numOfKF = 3 the checks are 0<3, 1<3 and 2<3, so rows
                            // 1, 2 and 3 are read, and the check 3<3 ends the loop.
                            int rowId = 0;
                            while (rowId++ < numOfKF)
                            {
                                KFContract kfContract = new KFContract();
                                kfContract.ContentRule = dbHandler.GetKeywordFilteringRule(rowId, 1);
                                // Each rule is stamped with the current local keyword filtering
                                // timestamp at the moment it is sent.
                                kfContract.NewUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.KEYWORD_FILTERING);
                                
                                // Each rule is a separate remote call, so if one fails, the rules
                                // sent before it are already on the master.
                                channelProxy.AddToMasterKeywordFilteringRule(kfContract);
                            }

                        }
                        catch (Exception ex)
                        {
                            // Database and remote-call errors are logged and swallowed here, so
                            // the caller sees a normal return even after a partial send.
                            _log.Error("Error while sending Keyword Filtering to master. Error Message: {0}",
                                       ex.Message);
                            _log.Error("Full Error Details: {0}", ex.ToString());
                        }
                    }
                }
            
            _log.Info("<< SendKeywordFilteringToMaster()");
                }
                finally
                {
                // Releases the keyword filtering slot for this machine whether the send succeeded,
                // failed, or was skipped by an exception.
                TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.KEYWORD_FILTERING);
                }
            }


        #endregion

        #region Personal Blacklist Synchronized Functions
        /// <summary>
        /// Adds a new contract to master's personal blacklist.
        /// </summary>
        /// <param name="pblContract"><see cref="PBContract"/> Contract containing the new
        /// timestamp to synchronize and the list to send.</param>
        private static void AddOrDeleteMasterPersonalBlacklist(
            PBContract pblContract, 
            String methodName, 
            Boolean isAdd)
        {
            // Master-side handler for an add or delete batch. It applies the list to the local
            // personal blacklist unless this machine sent it, then queues the same contract for
            // every other host. methodName is used only in log lines.
            ArgumentIsNotNull(pblContract, "pblContract");

            _log.Info(">> {0}(List size [{1}])", methodName, pblContract.AllPersonalBlacklist.Count);

            if (!CHelper.GetMasterServer().ConfigurationSync.IsPersonalWLBLEnabled)
            {
                _log.Info("Personal Blacklist is disabled...returning");
                _log.Info("<< {0}()", methodName);
                return;
            }

            // Both names are lowercased before they are compared, and again for each host in the
            // loop below.
            String senderMachineName = pblContract.SenderMachineName.ToLowerInvariant();
            String currentMachineName = Environment.MachineName.ToLowerInvariant();
            
            // Overwrite contract's old timestamp in order for this change to be attached.
            pblContract.OldUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.AUTOWHITELIST);

            #region Update Own Personal Blacklist
            // When the contract came from this machine, the local database is left as is and no
            // timestamp is logged; only the fan-out to other hosts runs.
            if (!CHelper.IsServerNameEqualToMachineName(senderMachineName, currentMachineName))
            {
                using (var dbHandler = new CDBFactory(SetupType.MULTI_NODE).GetPersonalBlacklistDB())
                {
                    // Any early return in this block also skips the scheduling loop below, so a
                    // change that failed locally is never forwarded.
                    if (!dbHandler.Init(CHelper.GetControlListDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    // isAdd selects AddOrUpdate for the whole list; otherwise the same list is
                    // passed to Delete.
                    if (isAdd)
                    {
                        if (!dbHandler.AddOrUpdate(pblContract.AllPersonalBlacklist))
                        {
                            _log.Error("Failed to update database with new list...returning");
                            return;
                        }
                    }
                    else if (!dbHandler.Delete(pblContract.AllPersonalBlacklist))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                }

                if (!isAdd)
                {
                   _log.Info("Successfully deleted from local db");
                }

                // Logs the timestamp change for Module.AUTOWHITELIST, the timestamp module that
                // every personal blacklist method in this file uses, with the NewUpdateDate from
                // the contract. This runs only after the database write succeeded.
                LogUpdateTimeStamp(
                        TimeStampState.TIMESTAMP_DOWNGRADE,
                        Module.AUTOWHITELIST,
                        pblContract.NewUpdateDate
                    );

                if (isAdd)
                {
                    _log.Info("Successfully added to local db");
                }
            }
            #endregion

            #region Schedule Multi Node transaction
            // Each host other than this machine and the original sender gets one queued entry.
            // Both the sender and this machine are skipped because they already hold the change.
            foreach (CentralizationHost host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (       
                    !CHelper.IsServerNameEqualToMachineName(host.Server, currentMachineName) &&
                    !CHelper.IsServerNameEqualToMachineName(host.Server, senderMachineName)
                    )
                {
                    _log.Info("Scheduling tx for [{0}]", host.Server);
                    // The multi-node action mirrors isAdd. The queued entry carries NewUpdateDate
                    // and the OldUpdateDate set earlier, which the receiving slave compares with
                    // its own timestamp.
                    MultiNodeAction action = ( isAdd ? MultiNodeAction.ADD : MultiNodeAction.DELETE );

                    CMultiNodeHandler.AddEntry(
                        pblContract,
                        Module.AUTOWHITELIST,
                        action,
                        host.Server,
                        pblContract.NewUpdateDate,
                        pblContract.OldUpdateDate
                        );
                }
            }
            #endregion

            _log.Info("<< {0}()", methodName);
        } 

        /// <summary>
        /// See IPersonalWhitelistandBlacklist.cs for more details.
        /// </summary>
        public Int32 GetPersonalBlacklistSizeFromMaster()
        {
            // Answers a remote size query from a slave by counting the local personal blacklist.
            // It returns 0 when sync is disabled or the database cannot be initialized.
            _log.Info(">> GetPersonalBlacklistSizeFromMaster()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsPersonalWLBLEnabled)
            {
                _log.Info("Personal Blacklist is disabled...returning");
                _log.Info("<< GetPersonalBlacklistSizeFromMaster()");
                return 0;
            }

            // Stays at 0 if Init fails, so the caller cannot tell a failed read from an empty
            // list.
            Int32 numOfBl = 0;

            using (var localDbHandler = new CDBFactory(SetupType.MULTI_NODE).GetPersonalBlacklistDB())
            {
                // The count is read only after Init succeeds.
                if (localDbHandler.Init(CHelper.GetControlListDBPath()))
                {
                    numOfBl = localDbHandler.GetNumberOfBlacklistedEmails();
                }
            }

            _log.Info("Personal Blacklist Size [{0}]", numOfBl);

            _log.Info("<< GetPersonalBlacklistSizeFromMaster()");

            return numOfBl;
        }

        /// <summary>
        /// See IPersonalWhitelistandBlacklist.cs for more details.
        /// </summary>
        public PBContract GetPersonalBlacklistFromMaster(ChunkSize chunkSize)
        {
            // Serves one page of the local personal blacklist to a slave, together with the
            // enabled flag. Unlike the size query, it does not check whether sync is enabled.
            ArgumentIsNotNull(chunkSize, "ChunkSize");

            _log.Info(">> GetBlacklistInChunks");
            _log.Info("Requesting Page [{0}]", chunkSize.PageNumber);
            _log.Info("Page Size [{0}]", chunkSize.PageSize);
            
            // The timestamp is captured before the page is read. The slave stores the
            // NewUpdateDate of the last page it receives as its own timestamp.
            var blContract = new PBContract { NewUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.AUTOWHITELIST) };

            using( var localDbHandler = new CDBFactory(SetupType.MULTI_NODE).GetPersonalBlacklistDB() )
            {
                // The result of Init is not checked here; the two reads below run in any case.
                localDbHandler.Init(CHelper.GetControlListDBPath());
                blContract.AllPersonalBlacklist = localDbHandler.GetPersonalBlacklist(chunkSize.PageNumber, chunkSize.PageSize);
                // The enabled flag is sent with every page; the slave applies it only from the
                // first page of a full download.
                blContract.IsPersonalBlacklistEnabled = localDbHandler.GetIsPersonalBlocklistEnabled();
            }

            _log.Info("<< GetBlacklistInChunks");

            return blContract;
        }

        /// <summary>
        /// See IPersonalWhitelistandBlacklist.cs for more details.
        /// </summary>
        public void AddToMasterPersonalBlacklist(PBContract pblContract)
        {
            // Called remotely by a slave on the master; it shares its logic with the delete path
            // through the isAdd flag.
            AddOrDeleteMasterPersonalBlacklist(pblContract, "AddToMasterPersonalBlacklist", true);
        }

        /// <summary>
        /// See IPersonalWhitelistandBlacklist.cs for more details.
        /// </summary>
        public void AddToSlavePersonalBlacklist(PBContract pblContract)
        {
            // Called on a slave for each add transaction that the master schedules through
            // CMultiNodeHandler.
            AddOrDeleteSlavePersonalBlacklist(pblContract, "AddToSlavePersonalBlacklist", true);
        }

        /// <summary>
        /// See IPersonalWhitelistandBlacklist.cs for more details.
        /// </summary>
        public void DeleteFromMasterPersonalBlacklist(PBContract pblContract)
        {
            AddOrDeleteMasterPersonalBlacklist(pblContract, "DeleteFromMasterPersonalBlacklist", false);
        }

        /// <summary>
        /// See IPersonalWhitelistandBlacklist.cs for more details.
        /// </summary>
        public void DeleteFromSlavePersonalBlacklist(PBContract pblContract)
        {
            AddOrDeleteSlavePersonalBlacklist(pblContract, "DeleteFromSlavePersonalBlacklist", false);
        }

        /// <summary>
        /// See IPersonalWhitelistandBlacklist.cs for more details.
        /// </summary>
        public void UpdateToMasterPersonalBlacklist(PBContract pblContract)
        {
            // Master-side handler that changes only the enabled flag of the personal blacklist,
            // not its entries. It follows the same apply-locally-then-fan-out order as
            // AddOrDeleteMasterPersonalBlacklist, and it queues a MODIFY action.
            ArgumentIsNotNull(pblContract, "pblContract");

            _log.Info(">> UpdateToMasterPersonalBlacklist()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsPersonalWLBLEnabled)
            {
                _log.Info("Personal Blocklist is disabled...returning");
                _log.Info("<< UpdateToMasterPersonalBlacklist()");
                return;
            }

            // Lowercased names are compared through CHelper.IsServerNameEqualToMachineName, here
            // and in the host loop.
            String senderMachineName = pblContract.SenderMachineName.ToLowerInvariant();
            String currentMachineName = Environment.MachineName.ToLowerInvariant();

            // Overwrite contract's old timestamp in order for this change to be attached.
            pblContract.OldUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.AUTOWHITELIST);

            #region Update Own Personal Blacklist
            // The local write is skipped when this machine sent the update; the host fan-out below
            // still runs.
            if (!CHelper.IsServerNameEqualToMachineName(senderMachineName, currentMachineName))
            {
                using (var dbHandler = new CDBFactory(SetupType.MULTI_NODE).GetPersonalBlacklistDB())
                {
                    if (!dbHandler.Init(CHelper.GetControlListDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    // Update receives only the boolean IsPersonalBlacklistEnabled from the
                    // contract; AllPersonalBlacklist is not read on this path.
                    if (!dbHandler.Update(pblContract.IsPersonalBlacklistEnabled)) 
                    {
                        _log.Error("Failed to update database...returning");
                        return;
                    }

                    _log.Info("Successfully added to local db");
                }

                // Runs only after a successful Update, because the failure branches above return
                // before reaching it.
                LogUpdateTimeStamp(
                        TimeStampState.TIMESTAMP_DOWNGRADE,
                        Module.AUTOWHITELIST,
                        pblContract.NewUpdateDate
                    );
                
            }
            #endregion

            #region Schedule Multi Node transaction
            // The scheduling rule matches the add/delete path: every configured host except this
            // machine and the sender gets one entry.
            foreach (CentralizationHost host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (
                    !CHelper.IsServerNameEqualToMachineName(host.Server, currentMachineName) &&
                    !CHelper.IsServerNameEqualToMachineName(host.Server, senderMachineName)
                    )
                {
                    _log.Info("Scheduling tx for [{0}]", host.Server);

                    CMultiNodeHandler.AddEntry(
                        pblContract,
                        Module.AUTOWHITELIST,
                        MultiNodeAction.MODIFY,
                        host.Server,
                        pblContract.NewUpdateDate,
                        pblContract.OldUpdateDate
                        );
                }
            }
            #endregion

            _log.Info("<< UpdateToMasterPersonalBlacklist()");
        }

        /// <summary>
        /// See IPersonalWhitelistandBlacklist.cs for more details.
        /// </summary>
        public void UpdateToSlavePersonalBlacklist(PBContract pblContract)
        {
            // Slave-side handler for a scheduled MODIFY. It applies the enabled flag only when the
            // local timestamp is not older than the contract's OldUpdateDate.
            ArgumentIsNotNull(pblContract, "pblContract");

            _log.Info(">> UpdateToSlavePersonalBlacklist()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsPersonalWLBLEnabled)
            {
                _log.Info("Personal Blocklist synchronization is disabled...returning");
                _log.Info("<< UpdateToSlavePersonalBlacklist()");
                return;
            }

            // Compares the local Module.AUTOWHITELIST timestamp with the master's timestamp from
            // before this change.
            TimeStampState tsState = ZalriNia.ControlLists.CHelper.GetTimeStampState(
                    Module.AUTOWHITELIST,
                    pblContract.OldUpdateDate
                );

            // A downgrade means this slave missed earlier changes, so it discards this one and
            // queues a full download on the thread pool. Unlike the add/delete path, it does not
            // first check TrxMonitor; InitializePersonalBlacklistDownload itself returns early if
            // its slot is busy.
            if (tsState == TimeStampState.TIMESTAMP_DOWNGRADE)
            {
                _log.Warn("Local timestamp is smaller then the ops timestamp...forcing a full download.");
                _log.Info("<< UpdateToSlavePersonalBlacklist()");
                // LogDownloadFailure wraps the download; the current call returns without waiting
                // for it.
                ThreadPool.QueueUserWorkItem(c => LogDownloadFailure(InitializePersonalBlacklistDownload));
                return;
            }

            _log.Info("Updating local database...");

            using (var dbHandler = new CDBFactory(SetupType.MULTI_NODE).GetPersonalBlacklistDB())
            {
                if (!dbHandler.Init(CHelper.GetControlListDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< UpdateToSlavePersonalBlacklist()");
                    return;
                }

                // A failed write returns before LogUpdateTimeStamp, so the local timestamp is not
                // moved forward.
                if (!dbHandler.Update(pblContract.IsPersonalBlacklistEnabled))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< UpdateToSlavePersonalBlacklist()");
                    return;
                }
            }

            _log.Info("Updating local database...SUCCESS");
            // This overload receives the earlier comparison result and TIMESTAMP_UPGRADE, together
            // with the contract's NewUpdateDate.
            LogUpdateTimeStamp(
                    tsState,
                    TimeStampState.TIMESTAMP_UPGRADE,
                    Module.AUTOWHITELIST,
                    pblContract.NewUpdateDate
                    );

            _log.Info("<< UpdateToSlavePersonalBlacklist()");
        }

        /// <summary>
        /// Used as a delete or add opereation to a slave personal Blacklist
        /// </summary>
        /// <param name="pblContract">The contract which was sent from the master</param>
        /// <param name="methodName">Name of the called function used for logging issues</param>
        /// <param name="isAdd">Wheter or not this invocation is an add or delete</param>
        private void AddOrDeleteSlavePersonalBlacklist(
            PBContract pblContract,
            String methodName,
            Boolean isAdd)
        {
            // Slave-side handler for scheduled add and delete transactions. It refuses to run
            // during a full download and falls back to a full download when its timestamp is
            // behind.
            ArgumentIsNotNull(pblContract, "pblContract");

            // Throws to the caller instead of returning, so the transaction is not reported as
            // applied while a full download holds the slot.
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.AUTOWHITELIST))
            {
                throw new InvalidOperationException("A full update is running");
            }

            // Logged only after the full-update check, so a rejected call leaves no entry line.
            _log.Info(">> {0}(List size [{1}])", methodName, pblContract.AllPersonalBlacklist.Count);

            if (!CHelper.GetMasterServer().ConfigurationSync.IsPersonalWLBLEnabled)
            {
                _log.Info("Personal Blacklist is disabled...returning");
                _log.Info("<< {0}()", methodName);
                return;
            }

            // Uses the OldUpdateDate that the master set on the contract before it recorded its
            // own new timestamp.
            TimeStampState tsState = ZalriNia.ControlLists.CHelper.GetTimeStampState(
                    Module.AUTOWHITELIST,
                    pblContract.OldUpdateDate
                    );
            if (tsState == TimeStampState.TIMESTAMP_DOWNGRADE)
            {
                // Checks again before it starts a download, so no second download thread is
                // started while one is running. The incoming change is dropped in both cases.
                if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.AUTOWHITELIST) == false)
                {
                    _log.Warn("Local timestamp is smaller then the old timestamp...forcing a full download.");

                    // Uses a dedicated thread here, where UpdateToSlavePersonalBlacklist uses the
                    // thread pool; both run the same wrapped download.
                    Thread worker = new Thread(() => LogDownloadFailure(InitializePersonalBlacklistDownload));
                    worker.Start();
                }
                _log.Info("<< {0}()", methodName);
                return;
            }

            _log.Info("Updating local database...");

            using (var dbHandler = new CDBFactory(SetupType.MULTI_NODE).GetPersonalBlacklistDB())
            {
                if (!dbHandler.Init(CHelper.GetControlListDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< {0}()", methodName);
                    return;
                }

                // On add, the contract list goes to AddOrUpdate; on delete, the same list goes to
                // Delete.
                if (isAdd)
                {
                    if (!dbHandler.AddOrUpdate(pblContract.AllPersonalBlacklist))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        _log.Info("<< {0}()", methodName);
                        return;
                    }
                }
                else if (!dbHandler.Delete(pblContract.AllPersonalBlacklist))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< {0}()", methodName);
                    return;
                }
            }

            _log.Info("Updating local database...SUCCESS");
            // Reached only after Init and the list write both succeed; the comparison result from
            // above is passed along with TIMESTAMP_UPGRADE.
            LogUpdateTimeStamp(
                    tsState,
                    TimeStampState.TIMESTAMP_UPGRADE,
                    Module.AUTOWHITELIST,
                    pblContract.NewUpdateDate
                    );

            _log.Info("<< {0}()", methodName);
        }

        /// <summary>
        /// See IPersonalWhitelistandBlacklist.cs for more details.
        /// </summary>
        public void InitializePersonalBlacklistDownload()
        {
            // Rebuilds the local personal blacklist from the master page by page, then sets the
            // local Module.AUTOWHITELIST timestamp to the NewUpdateDate of the last page received.
            _log.Info(">> InitializePersonalBlacklistDownload()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsPersonalWLBLEnabled)
            {
                _log.Info("Personal Blacklist is disabled...returning");
                _log.Info("<< InitializePersonalBlacklistDownload()");
                return;
            }

            // Same slot rule as the other bulk operations: it proceeds unless the slot is taken
            // and first-time sync is ready.
            if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.AUTOWHITELIST) && TrxMonitor.FirstTimeSyncReady)
            {
                _log.Info("Another full update is running...returning");
                _log.Info("<< InitializePersonalBlacklistDownload()");
                return;
            }

            CentralizationObj machineConfig = CHelper.GetMasterServer();
            // The finally block below releases the Module.AUTOWHITELIST slot on every exit,
            // including the early return inside the inner catch.
            try
            {

            _log.Info("Connecting to master server...");

            // Convert.ToInt32 throws FormatException for a non-numeric port and returns 0 for a
            // null string. In both cases the finally block still runs.
            ChannelFactory<ISynchronizedConfiguration> factory =
                CHelper.BuildChannelFactory(
                    machineConfig.MultiNodeSetup.MasterServer,
                    Convert.ToInt32(machineConfig.MultiNodeSetup.RemotePort)
                    );

            using (WcfClientChannel<ISynchronizedConfiguration> channel = factory.GetClientChannel())
            {
                ISynchronizedConfiguration channelProxy = channel.Channel;

                // The total comes from the master's GetPersonalBlacklistSizeFromMaster, which
                // returns 0 when sync is disabled there or its database fails to open.
                Int32 numOfBl = channelProxy.GetPersonalBlacklistSizeFromMaster();
                // Holds default(DateTime) until a page arrives. With an empty master list it keeps
                // that value when it is passed to UpdateLocalTimestamp below.
                DateTime newUpdateDate = new DateTime();
                // Pages are numbered from 1, and the master uses the same numbering in
                // GetPersonalBlacklist. Their size comes from Cfg.BatchSize.
                var chunkSize = new ChunkSize
                                    {
                                        PageNumber = 1,
                                        PageSize = Cfg.BatchSize
                                    };

                _log.Info("Retrieving personal blacklist...");

                using (var localDbHandler = new CDBFactory(SetupType.MULTI_NODE).GetPersonalBlacklistDB())
                {
                    try
                    {
                        localDbHandler.Init(CHelper.GetControlListDBPath());
                        // The first page is always requested, even for an empty list, so that the
                        // master's enabled flag reaches the local database.
                        PBContract blContract1 = channelProxy.GetPersonalBlacklistFromMaster(chunkSize);
                        localDbHandler.Update(blContract1.IsPersonalBlacklistEnabled);
                        // Entries and the timestamp are taken from the first page only when the
                        // master reported at least one entry.
                        if (numOfBl > 0)
                        {
                            localDbHandler.AddOrUpdate(blContract1.AllPersonalBlacklist);
                            newUpdateDate = blContract1.NewUpdateDate;
                            chunkSize.PageNumber++;

                            // The loop keeps going while the entries before the current page are
                            // fewer than the total. For example, with numOfBl = 250 and a page
                            // size of 100, pages 2 and 3 are fetched (100<250, 200<250), and page
                            // 4 is not (300<250 is false).
                            while ((chunkSize.PageNumber - 1) * chunkSize.PageSize < numOfBl)
                            {
                                blContract1 = channelProxy.GetPersonalBlacklistFromMaster(chunkSize);
                                localDbHandler.AddOrUpdate(blContract1.AllPersonalBlacklist);
                                newUpdateDate = blContract1.NewUpdateDate;
                                chunkSize.PageNumber++;
                            }
                        }
                        localDbHandler.Init(CHelper.GetControlListDBPath());
                        // This loop shares chunkSize with the loop above and repeats its
                        // condition, so it continues from whatever page number that loop left
                        // behind.
                        while ((chunkSize.PageNumber - 1) * chunkSize.PageSize < numOfBl)
                        {
                            PBContract blContract2 = channelProxy.GetPersonalBlacklistFromMaster(chunkSize);
                            localDbHandler.AddOrUpdate(blContract2.AllPersonalBlacklist);
                            newUpdateDate = blContract2.NewUpdateDate;
                            _log.Info("Retrieved [{0}] items [{1}]", blContract2.AllPersonalBlacklist.Count, blContract2.NewUpdateDate);
                            chunkSize.PageNumber++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure during retrieval is logged and ends the method before the
                        // local timestamp is touched. Pages that were already written stay in the
                        // local database.
                        _log.Error("A problem occurred while getting the configuration for Autowhitelist. Ex: {0}", ex);
                        return;
                    }
                }

                _log.Info("Retrieving global blacklist...SUCCESS");

                _log.Info("Updating local timestamp...");

                // The stored timestamp is the one from the last page received, so the next
                // incremental transaction is compared against the master's time of that read.
                if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.AUTOWHITELIST, newUpdateDate))
                {
                    _log.Info("Updating local timestamp...SUCCESS");
                }
                else
                {
                    _log.Error("Updating local timestamp...FAILED");
                }

                _log.Info("<< InitializePersonalBlacklistDownload()");
            }
            }
            finally
            {
            // Always releases this machine's Module.AUTOWHITELIST slot, including after the early
            // return in the inner catch.
            TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.AUTOWHITELIST);
            }
        }

           /// <summary>
        /// See IPersonalWhitelistandBlacklist.cs for more details.
        /// </summary>
        public void SendPersonalBlacklistToMaster()
        {
            // Pushes the whole local personal blacklist to the master in Cfg.BatchSize pages. The
            // master then stores each page and forwards it to the other hosts.
            _log.Info(">> SendPersonalBlacklistToMaster()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsPersonalWLBLEnabled)
            {
                _log.Info("Personal Blacklist is disabled...returning");
                _log.Info("<< SendPersonalBlacklistToMaster()");
                return;
            }

            // Uses the same Module.AUTOWHITELIST slot as the full download, so the two bulk
            // operations are not run at the same time on this machine.
            if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.AUTOWHITELIST) && TrxMonitor.FirstTimeSyncReady)
            {
                _log.Info("Another full update is running...returning");
                _log.Info("<< SendPersonalBlacklistToMaster()");
                return;
            }

            CentralizationObj machineConfig = CHelper.GetMasterServer();
            try
            {

            _log.Info("Connecting to master server...");

            ChannelFactory<ISynchronizedConfiguration> factory =
                CHelper.BuildChannelFactory(
                    machineConfig.MultiNodeSetup.MasterServer,
                    Convert.ToInt32(machineConfig.MultiNodeSetup.RemotePort)
                    );
            using (WcfClientChannel<ISynchronizedConfiguration> channel = factory.GetClientChannel())
            {
                ISynchronizedConfiguration channelProxy = channel.Channel;

                using (var localDbHandler = new CDBFactory(SetupType.MULTI_NODE).GetPersonalBlacklistDB())
                {

                    try
                    {
                        localDbHandler.Init(CHelper.GetControlListDBPath());
                        // The local count decides how many pages are read; pages are not requested
                        // past it.
                        Int32 numOfBl = localDbHandler.GetNumberOfBlacklistedEmails();
                        _log.Info("Personal Blacklist Size: [{0}]", numOfBl);

                        Int32 rowId = 0;
                        // The post-increment checks the old value and then uses the new one as the
                        // page number. For example, with 250 entries and a batch size of 100, the
                        // checks are 0, 100 and 200 against 250, so pages 1, 2 and 3 are sent.
                        while (rowId++ * Cfg.BatchSize < numOfBl)
                        {
                            var blContract = new PBContract();
                            blContract.AllPersonalBlacklist = localDbHandler.GetPersonalBlacklist(rowId, Cfg.BatchSize);
                            // Each page gets the local timestamp current at the moment it is sent.
                            // The master receives this value as the contract's NewUpdateDate.
                            blContract.NewUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.AUTOWHITELIST);
                            // Each page is a separate AddToMasterPersonalBlacklist call, so if one
                            // page fails, the pages sent before it stay on the master.
                            channelProxy.AddToMasterPersonalBlacklist(blContract);
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and swallowed. The method then logs its exit line and
                        // returns normally, and the finally block releases the slot.
                        _log.Error("Error while sending global blacklist to master. Error Message: {0}",
                                   ex.Message);
                        _log.Error("Full Error Details: {0}", ex.ToString());
                    }
                }
                _log.Info("<< SendPersonalBlacklistToMaster()");
            }
            }
            finally
            {
            // Runs on every path after the slot check, including a Convert.ToInt32 failure on the
            // port.
            TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.AUTOWHITELIST);
            }

        }
        #endregion

        #region Personal Whitelist Synchronized Functions
         /// <summary>
        /// See IPersonalWhitelistandBlacklist.cs for more details.
        /// </summary>
        public Int32 GetPersonalWhitelistSizeFromMaster()
        {
            _log.Info(">> GetPersonalWhitelistSizeFromMaster()");

            // Returns 0 for the whitelist size when personal list sync is disabled, as the
            // blacklist size query does.
            if (!CHelper.GetMasterServer().ConfigurationSync.IsPersonalWLBLEnabled)
            {
                _log.Info("Personal Whitelist is disabled...returning" );
                _log.Info("<< GetPersonalWhitelistSizeFromMaster()");
                return 0;
            }
       
            Int32 numOfWl = 0;

            // Get personal whitelist

            using (var localDbHandler = new CDBFactory(SetupType.MULTI_NODE).GetPersonalWhitelistDB())
            {
                // The count is read only after Init succeeds; otherwise 0 is reported, which looks
                // the same as an empty whitelist.
                if( localDbHandler.Init( CHelper.GetControlListDBPath() ) )
                {
                    numOfWl = localDbHandler.GetNumberOfWhitelistedEmails();
                }
            }

            _log.Info("Personal Whitelist Size [{0}]", numOfWl);
            _log.Info("<< GetPersonalWhitelistSizeFromMaster()");

            return numOfWl;
        }
        #endregion

        #endregion
    }
}
