/*
 * Keeps decompression engine rules and their exclusions in step across a multi-node setup. On the
 * master, a change is written to the local database unless the request came from this same
 * machine, and then it is queued for every other host through CMultiNodeHandler. On a child node,
 * a change pushed from the master is applied after a full-update check and, for rules, a timestamp
 * check against the master's previous timestamp. Full synchronization runs both ways:
 * InitializeDecompressionEngineDownload pulls rules one page at a time over a WCF channel, and
 * SendDecompressionEngineToMaster pushes every local rule and its exclusions up. Each public add,
 * update or delete method is a thin wrapper that hands a database delegate to a shared Modify
 * helper, and CsForceRefresh follows each successful write.
 */
namespace ZalriNia.CentralizedConfiguration
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.Threading;

    using ZalriNia.ControlLists;
    using ZalriNia.ControlLists.ContentFiltering.DecompressionEngine;
    using ZalriNia.Logger;
    using ZalriNia.Utilities.WCF;

    using MEC.Configuration.Base;
    using MEC.Configuration.Base.ContentFilteringRules;

    /// <summary>
    /// The synchronized configuration.
    /// </summary>
    public partial class SynchronizedConfiguration : ISynchronizedConfiguration
    {
        /// <summary>
        /// Applies a decompression engine rule change on the master and schedules it for the other nodes.
        /// </summary>
        /// <param name="deContract">
        /// The de Contract.
        /// </param>
        /// <param name="methodName">
        /// The method Name.
        /// </param>
        /// <param name="multiNodeAction">
        /// The multi Node Action.
        /// </param>
        /// <param name="modifyRule">
        /// The modify Rule.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// </exception>
        private void ModifyMasterDecompressionEngineRule(
            DEContract deContract, string methodName, MultiNodeAction multiNodeAction, Func<CDecEng_DBHandler, DecompressionEngine, bool> modifyRule)
        {
            // The null check runs before anything reads the contract, including the entry log line
            // that reads the rule's display name.
            if (deContract == null)
            {
                throw new ArgumentNullException("deContract");
            }

            // The method name comes from the public wrapper, so the entry and exit log lines show
            // which operation ran even though all of them share this helper.
            _log.Info(string.Format(">> {0}(Rule Name [{1}])", methodName, deContract.DecompressionRule.DisplayName));

            // Do not accept requests to master if decompression engine is disabled
            if (!CHelper.GetMasterServer().ConfigurationSync.IsDecompressionEnabled)
            {
                // When the engine is disabled the request is dropped without an exception, so the
                // remote caller gets no signal beyond this log entry; the message depends on
                // whether the action is Add.
                _log.Info(multiNodeAction == MultiNodeAction.Add ? "Decompression Engine is disabled...returning" : AttachmentFilterDisabled);
                _log.Info(string.Format("<< {0}()", methodName));
                return;
            }

            // Both names are lowered with the invariant culture, so the sender check and the host
            // filtering below compare names in the same case.
            string requestMachineName = deContract.SenderMachineName.ToLowerInvariant();
            string machineName = Environment.MachineName.ToLowerInvariant();

            // OldUpdateDate is overwritten with the master's current module timestamp before the
            // change is applied. Scheduled entries therefore carry the master's state from before
            // this change, and child nodes compare that value with their own timestamp in
            // ModifySlaveDecompressionEngineRule.
            deContract.OldUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.DecompressionEngine);

            // A request sent by this same machine is not written locally a second time; only the
            // fan-out to other hosts runs. For example, sender "NodeA" on machine "nodea" matches
            // once both are lowered, so the database step is skipped.
            if (!CHelper.IsServerNameEqualToMachineName(requestMachineName, machineName))
            {
                // The handler is disposed at the end of this block, before CsForceRefresh runs.
                using (CDecEng_DBHandler dbHandler = new CDBFactory(SetupType.CentralizedConfiguration).GetDecompressionEngineDB())
                {
                    // If the database cannot be opened, the method returns before the host loop,
                    // so no other node is scheduled and the change is applied nowhere.
                    if (!dbHandler.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    // modifyRule is the AddRule, UpdateRule or DeleteRule delegate chosen by the
                    // wrapper. A false result also returns before any host is scheduled.
                    if (!modifyRule.Invoke(dbHandler, deContract.DecompressionRule))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                }
                // The refresh runs only after the handler has been disposed and the write has
                // succeeded.
                CsForceRefresh();
                // The contract's NewUpdateDate is compared with the local module timestamp. The
                // local value is advanced only when it is older, so a contract carrying an earlier
                // date never moves the timestamp back.
                TimeStampState timeStampState = ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.DecompressionEngine, deContract.NewUpdateDate);
                if (timeStampState == TimeStampState.LocalPropertiesAreOlder)
                {
                    _log.Info("Updating local timestamp...");
                    if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.DecompressionEngine, deContract.NewUpdateDate))
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                    {
                        _log.Error("Updating local timestamp...FAILED");
                    }
                }
                // This line is logged for update and delete as well as add, and whether or not the
                // timestamp step ran or succeeded.
                _log.Info("Successfully added to local db");
            }

            // Every configured host except this machine and the original sender gets an entry.
            // With hosts A, B and C, master A, and a request from B, only C is scheduled. This
            // loop also runs when the local write was skipped because the sender is this machine.
            foreach (CentralizationHost host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (!CHelper.IsServerNameEqualToMachineName(host.Server, machineName) && !CHelper.IsServerNameEqualToMachineName(host.Server, requestMachineName))
                {
                    _log.Info("Scheduling tx for [{0}]", host.Server);
                    // Both the new date and the pre-change old date go into the entry, so the
                    // receiving node can check its own timestamp against the old one before
                    // applying the change.
                    CMultiNodeHandler.AddEntry(deContract.DecompressionRule, Module.DecompressionEngine, multiNodeAction, host.Server, deContract.NewUpdateDate, deContract.OldUpdateDate);
                }
            }

            _log.Info(string.Format("<< {0}()", methodName));
        }

        /// <summary>
        /// Adds a decompression engine rule on a child node.
        /// </summary>
        /// <param name="deContract">
        /// The de Contract.
        /// </param>
        public void AddToSlaveDecompressionEngineRule(DEContract deContract)
        {
            // The literal method name must match the string tested in
            // ModifySlaveDecompressionEngineRule, because that test picks the log message for the
            // disabled case.
            this.ModifySlaveDecompressionEngineRule(
                deContract, 
                "AddToSlaveDecompressionEngineRule", 
                (dbHandler, deCompressionEngine) =>
                {
                    return dbHandler.AddRule(deCompressionEngine);
                });
        }

        /// <summary>
        /// Applies a decompression engine rule change on a child node.
        /// </summary>
        /// <param name="deContract">
        /// The de Contract.
        /// </param>
        /// <param name="methodName">
        /// The method Name.
        /// </param>
        /// <param name="modifyRule">
        /// The modify Rule.
        /// </param>
        /// <exception cref="InvalidOperationException">
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// </exception>
        private void ModifySlaveDecompressionEngineRule(
            DEContract deContract, string methodName, Func<CDecEng_DBHandler, DecompressionEngine, bool> modifyRule)
        {
            // Do not accept requests if there is a full update running...
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.DecompressionEngine))
            {
                // This check comes before the null check and throws instead of returning, so the
                // remote caller sees the rejection. The flag it reads is set by
                // TrxMonitor.BeginUpdateSlave in the download and upload methods.
                throw new InvalidOperationException("A full update is running");
            }

            if (deContract == null)
            {
                throw new ArgumentNullException("deContract");
            }

            // The log line dereferences the contract's rule, so it has to come after the null
            // check.
            _log.Info(string.Format(">> {0}(Rule Name [{1}])", methodName, deContract.DecompressionRule.DisplayName));

            if (!CHelper.GetMasterServer().ConfigurationSync.IsDecompressionEnabled)
            {
                // The Add case is detected by comparing the method name string, not by an action
                // value, because this helper receives no MultiNodeAction.
                _log.Info(methodName == "AddToSlaveDecompressionEngineRule" ? "Decompression Engine is disabled...returning" : AttachmentFilterDisabled);
                _log.Info(string.Format("<< {0}()", methodName));
                return;
            }

            // The local timestamp is compared with OldUpdateDate, which is the master's timestamp
            // from before the change. If the local value is older, this node has missed earlier
            // changes, so the single change is not applied.
            TimeStampState timeStampState = ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.DecompressionEngine, deContract.OldUpdateDate);
            if (timeStampState == TimeStampState.LocalPropertiesAreOlder)
            {
                _log.Warn("Local timestamp is smaller then the old timestamp...forcing a full download.");
                _log.Info(string.Format("<< {0}()", methodName));
                // The full download runs on a new thread, so this call returns at once. The
                // incoming change itself is not written by this method in this case.
                Thread decompressionThread = new Thread(() => LogDownloadFailure(InitializeDecompressionEngineDownload));
                decompressionThread.Start();
                return;
            }

            _log.Info("Updating local database...");

            // A fresh handler is created and initialized for each call and disposed when the block
            // ends.
            using (CDecEng_DBHandler dbHandler = new CDBFactory(SetupType.CentralizedConfiguration).GetDecompressionEngineDB())
            {
                if (!dbHandler.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info(string.Format("<< {0}()", methodName));
                    return;
                }

                // A failed delegate returns before CsForceRefresh and before any timestamp update,
                // so the local timestamp keeps its old value.
                if (!modifyRule.Invoke(dbHandler, deContract.DecompressionRule))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info(string.Format("<< {0}()", methodName));
                    return;
                }
            }

            // The refresh runs after the write is committed and the handler disposed.
            CsForceRefresh();
            _log.Info("Updating local database...SUCCESS");
            // The timestamp is advanced only when the local value equals OldUpdateDate exactly.
            // For example, with local T1, old T1 and new T2, the rule is written and the timestamp
            // becomes T2. In any other state that reaches here, the rule is written but the
            // timestamp is left alone.
            if (timeStampState == TimeStampState.BothPropertiesAreEqual)
            {
                _log.Info("Updating local timestamp...");
                if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.DecompressionEngine, deContract.NewUpdateDate))
                {
                    _log.Info("Updating local timestamp...SUCCESS");
                }
                else
                {
                    _log.Error("Updating local timestamp...FAILED");
                }
            }

            _log.Info(string.Format("<< {0}()", methodName));
        }

        /// <summary>
        /// Updates a decompression engine rule on the master.
        /// </summary>
        /// <param name="deContract">
        /// The de Contract.
        /// </param>
        public void UpdateToMasterDecompressionEngineRule(DEContract deContract)
        {
            // MultiNodeAction.Update is passed, so the entries queued for other hosts are update
            // entries.
            ModifyMasterDecompressionEngineRule(
                deContract,
                "UpdateToMasterDecompressionEngineRule",
                MultiNodeAction.Update,
                (dbHandler, deCompressionEngine) =>
                {
                    // UpdateRule's boolean result decides whether the helper goes on to refresh
                    // and schedule other hosts.
                    return dbHandler.UpdateRule(deCompressionEngine);
                });
        }

        /// <summary>
        /// Updates a decompression engine rule on a child node.
        /// </summary>
        /// <param name="deContract">
        /// The de Contract.
        /// </param>
        public void UpdateToSlaveDecompressionEngineRule(DEContract deContract)
        {
            // The child update skips the action value; the helper gets only the name and the
            // delegate.
            this.ModifySlaveDecompressionEngineRule(
                deContract, 
                "UpdateToSlaveDecompressionEngineRule", 
                (dbHandler, deCompressionEngine) =>
                {
                    return dbHandler.UpdateRule(deCompressionEngine);
                });
        }

        /// <summary>
        /// Deletes a decompression engine rule on the master.
        /// </summary>
        /// <param name="deContract">
        /// The de Contract.
        /// </param>
        public void DeleteFromMasterDecompressionEngineRule(DEContract deContract)
        {
            // MultiNodeAction.Delete is passed, so the queued entries tell the other hosts to
            // delete the rule.
            ModifyMasterDecompressionEngineRule(
                deContract,
                "DeleteFromMasterDecompressionEngineRule",
                MultiNodeAction.Delete,
                (dbHandler, deCompressionEngine) =>
                {
                    return dbHandler.DeleteRule(deCompressionEngine);
                });
        }

        /// <summary>
        /// Deletes a decompression engine rule on a child node.
        /// </summary>
        /// <param name="deContract">
        /// The de Contract.
        /// </param>
        public void DeleteFromSlaveDecompressionEngineRule(DEContract deContract)
        {
            // The delete delegate follows the same full-update, enabled and timestamp checks as
            // add and update.
            this.ModifySlaveDecompressionEngineRule(
                deContract, 
                "DeleteFromSlaveDecompressionEngineRule", 
                (dbHandler, deCompressionEngine) =>
                {
                    return dbHandler.DeleteRule(deCompressionEngine);
                });
        }

        /// <summary>
        /// Retrieves decompression engine exclusions from Server setup
        /// </summary>
        /// <param name="ruleDisplayName">
        /// RuleDisplayName of decompression rule
        /// </param>
        /// <returns>
        /// list of decompression engine exclusion contracts
        /// </returns>
        public List<DEExclusionContract> GetDecompressionEngineExclusionFromMaster(string ruleDisplayName)
        {
            // Serves child nodes during a full download, which ask for the exclusions of each rule
            // by its display name.
            _log.Info(">> GetDecompressionEngineExclusionFromMaster (Rule Name: {0}", ruleDisplayName);
            // The list is created here, so callers always get a list back, which is empty when the
            // rule has no exclusions.
            List<DEExclusionContract> deeContracts = new List<DEExclusionContract>();
            
            using (CDecEng_DBHandler dbHandler = new CDBFactory(SetupType.CentralizedConfiguration).GetDecompressionEngineDB())
            {
                // The result of Init is not checked here, unlike in the Modify helpers.
                dbHandler.Init(CHelper.GetAvapicfgDBPath());

                List<DEExclusion> exclusions = dbHandler.GetDecompressionEngineExclusions(ruleDisplayName);
                foreach (DEExclusion exclusion in exclusions)
                {
                    // Each exclusion is wrapped in its own contract with no sender name set.
                    deeContracts.Add(new DEExclusionContract() { Exclusion = exclusion });
                }
            }

            _log.Info("Exclusion Contracts Count: {0}", deeContracts.Count);
            _log.Info("<< GetDecompressionEngineExclusionFromMaster");
            return deeContracts;
        }

        /// <summary>
        /// inserts single decompression exclusion into db
        /// </summary>
        /// <param name="deeContract">
        /// Communication contract
        /// </param>
        public void AddToMasterDecompressionEngineExclusion(DEExclusionContract deeContract)
        {
            // The Add action is passed, and the helper uses it to reset the exclusion ID.
            this.ModifyMasterDecompressionEngineExclusion(
                deeContract, 
                "AddToMasterDecompressionEngineExclusion", 
                MultiNodeAction.Add, 
                (handler, exclusion) =>
                {
                    return handler.AddExclusion(exclusion);
                });
        }

        /// <summary>
        /// Applies a decompression exclusion change on the master and schedules it for the other nodes.
        /// </summary>
        /// <param name="deeContract">
        /// The deecontract.
        /// </param>
        /// <param name="methodName">
        /// The method name.
        /// </param>
        /// <param name="multiNodeAction">
        /// The multi Node Action.
        /// </param>
        /// <param name="modifyExclusion">
        /// The modify Exclusion.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// </exception>
        private void ModifyMasterDecompressionEngineExclusion(
            DEExclusionContract deeContract, 
            string methodName,
            MultiNodeAction multiNodeAction,
            Func<CDecEng_DBHandler, DEExclusion, bool> modifyExclusion)
        {
            // The argument is checked before the log line, which reads the exclusion's rule
            // display name.
            ArgumentIsNotNull(deeContract, "deeContract");

            _log.Info(string.Format(">> {0}(Rule Name [{1}])", methodName, deeContract.Exclusion.RuleDisplayName));

            // Do not accept requests to master if decompression engine is disabled
            if (!CHelper.GetMasterServer().ConfigurationSync.IsDecompressionEnabled)
            {
                _log.Info("Decompression Engine is disabled...returning");
                _log.Info(string.Format("<< {0}()", methodName));
                return;
            }

            // For Add, the ID is reset to 0 before the write and before scheduling, so the ID from
            // the sender's database is not carried into this database or into the queued entries.
            if (multiNodeAction == MultiNodeAction.Add)
            {
                deeContract.Exclusion.ID = 0;
            }
            
            string requestMachineName = deeContract.SenderMachineName.ToLowerInvariant();
            string machineName = Environment.MachineName.ToLowerInvariant();

            // Exclusions follow the same sender check as rules, but no timestamp is read or
            // updated for them.
            if (!CHelper.IsServerNameEqualToMachineName(requestMachineName, machineName))
            {
                using (CDecEng_DBHandler dbHandler = new CDBFactory(SetupType.CentralizedConfiguration).GetDecompressionEngineDB())
                {
                    if (!dbHandler.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    // modifyExclusion is the AddExclusion or DeleteExclusion delegate, and a false
                    // result returns before any host is scheduled.
                    if (!modifyExclusion.Invoke(dbHandler, deeContract.Exclusion))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }

                    _log.Info("Successfully added to local db");
                }

                // The refresh runs after the handler is disposed and only when the local write
                // ran.
                CsForceRefresh();
            }

            // Host filtering matches the rule path: every host except this machine and the request
            // sender gets an entry.
            foreach (CentralizationHost host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (!CHelper.IsServerNameEqualToMachineName(host.Server, machineName) && !CHelper.IsServerNameEqualToMachineName(host.Server, requestMachineName))
                {
                    _log.Info("Scheduling tx for [{0}]", host.Server); 
                    // Exclusion entries use the DecompressionEngineExclusions module and the
                    // current UTC time for both dates, unlike rule entries, which carry the
                    // contract's new and old dates.
                    CMultiNodeHandler.AddEntry(deeContract.Exclusion, Module.DecompressionEngineExclusions, multiNodeAction, host.Server, DateTime.UtcNow, DateTime.UtcNow);
                }
            }

            _log.Info(string.Format("<< {0}()", methodName));
        }

        /// <summary>
        /// inserts single decompression exclusion into db
        /// </summary>
        /// <param name="deeContract">
        /// Communication contract
        /// </param>
        public void AddToSlaveDecompressionEngineExclusion(DEExclusionContract deeContract)
        {
            // The name literal must match the string tested in
            // ModifySlaveDecompressionEngineExclusion, because that test is what resets the ID for
            // adds.
            this.ModifySlaveDecompressionEngineExclusion(
                deeContract,
                "AddToSlaveDecompressionEngineExclusion",
                (handler, exclusion) =>
                {
                    return handler.AddExclusion(exclusion);
                });
        }

        /// <summary>
        /// delete decompression exclusion from central db
        /// </summary>
        /// <param name="deeContract">
        /// decompression exclusion contract
        /// </param>
        public void DeleteFromMasterDecompressionEngineExclusion(DEExclusionContract deeContract)
        {
            // The Delete action leaves the incoming ID unchanged, so the delegate gets the
            // exclusion as the sender identified it.
            this.ModifyMasterDecompressionEngineExclusion(
                deeContract,
                "DeleteFromMasterDecompressionEngineExclusion",
                MultiNodeAction.Delete,
                (handler, exclusion) =>
                {
                    return handler.DeleteExclusion(exclusion);
                });
        }

        /// <summary>
        /// delete decompression exclusion from local db
        /// </summary>
        /// <param name="deeContract">
        /// decompression exclusion contract
        /// </param>
        public void DeleteFromSlaveDecompressionEngineExclusion(DEExclusionContract deeContract)
        {
            // The child delete passes only a name and a delegate; no action value reaches the
            // helper.
            this.ModifySlaveDecompressionEngineExclusion(
                deeContract,
                "DeleteFromSlaveDecompressionEngineExclusion",
                (handler, exclusion) =>
                {
                    return handler.DeleteExclusion(exclusion);
                });
        }

        /// <summary>
        /// Applies a decompression exclusion change on a child node.
        /// </summary>
        /// <param name="deeContract">
        /// The deecontract.
        /// </param>
        /// <param name="methodName">
        /// The method name.
        /// </param>
        /// <param name="modifyExclusion">
        /// The modify Exclusion.
        /// </param>
        /// <exception cref="InvalidOperationException">
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// </exception>
        private void ModifySlaveDecompressionEngineExclusion(
            DEExclusionContract deeContract, 
            string methodName,
            Func<CDecEng_DBHandler, DEExclusion, bool> modifyExclusion)
        {
            // Do not accept requests if there is a full update running...
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.DecompressionEngine)) 
            { 
                // The check uses the DecompressionEngine module, not the exclusions module, so a
                // full rule download or upload also blocks exclusion changes on this node.
                throw new InvalidOperationException("A full update is running"); 
            }

            ArgumentIsNotNull(deeContract, "deeContract");
            // The log line reads the exclusion, so it follows the argument check.
            _log.Info(string.Format(">> {0}(Rule Name [{1}])", methodName, deeContract.Exclusion.RuleDisplayName));

            // Do not accept requests to slave if decompression engine is disabled
            if (!CHelper.GetMasterServer().ConfigurationSync.IsDecompressionEnabled)
            {
                _log.Info(AttachmentFilterDisabled);
                _log.Info(string.Format("<< {0}()", methodName));
                return;
            }

            // A child add is recognized by its method name, and the ID is reset to 0 just as the
            // master does for Add.
            if (methodName == "AddToSlaveDecompressionEngineExclusion")
            {
                deeContract.Exclusion.ID = 0;
            }

            // No timestamp comparison is made for exclusions; the change is applied directly.
            _log.Info("Updating local database...");

            using (CDecEng_DBHandler dbHandler = new CDBFactory(SetupType.CentralizedConfiguration).GetDecompressionEngineDB())
            {
                if (!dbHandler.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info(string.Format("<< {0}()", methodName));
                    return;
                }

                if (!modifyExclusion.Invoke(dbHandler, deeContract.Exclusion))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info(string.Format("<< {0}()", methodName));
                    return;
                }
                _log.Info("Updating local database...SUCCESS");
            }
            // The refresh runs only after a successful write; both failure paths return before it.
            CsForceRefresh();
            _log.Info(string.Format("<< {0}()", methodName));
        }

        /// <summary>
        /// Builds a channel factory for the master server's remote port.
        /// </summary>
        /// <param name="masterServer">
        /// The masterServer.
        /// </param>
        /// <returns>
        /// A <see cref="ChannelFactory"/>
        /// </returns>
        /// <exception cref="InvalidOperationException">
        /// </exception>
        private static ChannelFactory<ISynchronizedConfiguration> GetFactoryRemotePort(CentralizationObj masterServer)
        {            
            int remotePort;
            if (!int.TryParse(masterServer.MultiNodeSetup.RemotePort, out remotePort))
            {
                // RemotePort is stored as a string. A non-numeric value throws here, and inside
                // the download and upload methods that exception still passes through their
                // finally blocks.
                throw new InvalidOperationException("Cannot convert remote port to integer.");
            }

            // The channel factory targets the configured master server name with the parsed port.
            return CHelper.BuildChannelFactory(masterServer.MultiNodeSetup.MasterServer, remotePort);
        }

        /// <summary>
        /// Downloads the whole decompression engine from the master server.
        /// </summary>
        public void InitializeDecompressionEngineDownload()
        {
            // This method can be started by a child rule change that finds its timestamp behind,
            // or called directly.
            _log.Info(">> InitializeDecompressionEngineDownload()");

            // Do not accept requests to slave if decompression engine is disabled
            if (!CHelper.GetMasterServer().ConfigurationSync.IsDecompressionEnabled)
            {
                _log.Info("Decompression Engine is disabled...returning");
                _log.Info("<< InitializeDecompressionEngineDownload()");
                return;
            }

            // Do not start this update if another full update is running
            if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.DecompressionEngine) && TrxMonitor.FirstTimeSyncReady)
            {
                _log.Info("Another full update is running...returning");
                _log.Info("<< InitializeDecompressionEngineDownload()");
                return;
            }

            // The finally block releases the full-update mark even when a WCF call or the port
            // parsing throws.
            try
            {
            CentralizationObj masterServer = CHelper.GetMasterServer();
            _log.Info("Connecting to master server...");
            ChannelFactory<ISynchronizedConfiguration> factory = GetFactoryRemotePort(masterServer);
            // The client channel is disposed when this block ends, after every page has been
            // fetched.
            using (WcfClientChannel<ISynchronizedConfiguration> wcfClient = factory.GetClientChannel())
            {
                ISynchronizedConfiguration clientChannel = wcfClient.Channel;

                // The returned value is treated as an item count that bounds the paging loop in
                // RetrieveDecompressionEngine.
                int size = clientChannel.GetDecompressionEngineSizeFromMaster();

                // timeStamp starts at DateTime.MinValue and is replaced by each page's
                // NewUpdateDate. If the size is 0, no page is fetched and MinValue is what
                // UpdateLocalTimestamp receives.
                DateTime timeStamp = DateTime.MinValue;
                // With PageSize 1, each page holds one rule; paging starts at page 1.
                ChunkSize chunkSize = new ChunkSize { PageNumber = 1, PageSize = 1 };
                this.RetrieveDecompressionEngine(chunkSize, size, clientChannel, ref timeStamp);
                _log.Info("Updating local timestamp...");
                // The timestamp of the last page fetched becomes the local module timestamp once
                // the whole download has finished.
                if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.DecompressionEngine, timeStamp))
                {
                    _log.Info("Updating local timestamp...SUCCESS");
                }
                else
                {
                    _log.Error("Updating local timestamp...FAILED");
                }

                _log.Info("<< InitializeDecompressionEngineDownload()");
            }
            }
            finally
            {
            // This runs on every path after the guard, including early exceptions, so later child
            // changes are no longer rejected as running during a full update.
            TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.DecompressionEngine);
            }
        }

        /// <summary>
        /// upload decompression engines from slave to master
        /// </summary>
        public void SendDecompressionEngineToMaster()
        {
            // This pushes the local set up to the master; each rule and exclusion goes through the
            // master's own add methods.
            _log.Info(">> SendDecompressionEngineToMaster()");

            // Do not accept requests to slave if decompression engine is disabled
            if (!CHelper.GetMasterServer().ConfigurationSync.IsDecompressionEnabled)
            {
                // When the engine is disabled, nothing is sent and the full-update mark is never
                // taken.
                _log.Info(AttachmentFilterDisabled);
                _log.Info("<< SendDecompressionEngineToMaster()");
                return;
            }

            // The same guard as the download applies: the method proceeds when Begin succeeds or
            // when the first sync is not yet ready.
            if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.DecompressionEngine) && TrxMonitor.FirstTimeSyncReady)
            {
                _log.Info("Another full update is running...returning");
                _log.Info("<< SendDecompressionEngineToMaster()");
                return;
            }

            // The outer finally releases the full-update mark; the inner catch below handles
            // errors during the send loop.
            try
            {
            CentralizationObj masterServer = CHelper.GetMasterServer();
            _log.Info("Connecting to master server...");
            ChannelFactory<ISynchronizedConfiguration> factory = GetFactoryRemotePort(masterServer);
            using (WcfClientChannel<ISynchronizedConfiguration> wcfClient = factory.GetClientChannel())
            {
                ISynchronizedConfiguration clientChannel = wcfClient.Channel;

                using (CDecEng_DBHandler dbHandler = new CDBFactory(SetupType.CentralizedConfiguration).GetDecompressionEngineDB())
                {
                    // The catch logs and swallows the error, so a failure partway through leaves
                    // the earlier rules on the master, and the method still logs its exit
                    // normally.
                    try
                    {
                        dbHandler.Init(CHelper.GetAvapicfgDBPath());

                        // The rule count sets how many rows are read by row number below.
                        int size = dbHandler.GetNumberOfDecompressionEngineRules();
                        _log.Info("Decompression Engine Size: [{0}]", size);
                        int i = 0;
                        // i is compared and then incremented, so the body sees i = 1 through size.
                        // For example, size 3 gives rows 1, 2 and 3, and size 0 gives no
                        // iterations.
                        while (i++ < size)
                        {
                            // NewUpdateDate is this node's current module timestamp. OldUpdateDate
                            // is left unset because the master overwrites it with its own
                            // timestamp.
                            DEContract deContract = new DEContract()
                            {
                                DecompressionRule = dbHandler.GetDecompressionEngineRule(i, CDecEng_DBHandler.SearchCriteria.ByRowNumber),
                                NewUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.DecompressionEngine)
                            };

                            // Each rule is sent before its exclusions, and the exclusions are then
                            // looked up locally by the rule's display name.
                            clientChannel.AddToMasterDecompressionEngineRule(deContract);
                            List<DEExclusion> exclusions = dbHandler.GetDecompressionEngineExclusions(deContract.DecompressionRule.DisplayName);
                            foreach (DEExclusion exclusion in exclusions)
                            {
                                // Each exclusion is sent as a separate add call, and the master
                                // resets its ID to 0 before writing it.
                                clientChannel.AddToMasterDecompressionEngineExclusion(new DEExclusionContract() { Exclusion = exclusion });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Error while sending decompression engine to master. Error Message: {0}", ex.Message);
                        _log.Error("Full Error Details: {0}", ex.ToString());
                    }                    
                }

                _log.Info("<< SendDecompressionEngineToMaster()");
            }
            }
            finally
            {
                TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.DecompressionEngine);
            }
        }

        /// <summary>
        /// download decompression engine from master to child node
        /// </summary>
        /// <param name="chunkSize">
        /// The chunk size.
        /// </param>
        /// <param name="size">
        /// Number of packages
        /// </param>
        /// <param name="clientChannel">
        /// The client Channel.
        /// </param>
        /// <param name="timeStamp">
        /// The time Stamp.
        /// </param>
        private void RetrieveDecompressionEngine(
            ChunkSize chunkSize, int size, ISynchronizedConfiguration clientChannel, ref DateTime timeStamp)
        {
            // The caller supplies the page state, the item count, an open channel and the
            // timestamp to fill in.
            _log.Info("Retrieving decompression engine...");
            using (CDecEng_DBHandler dbHandler = new CDBFactory(SetupType.CentralizedConfiguration).GetDecompressionEngineDB())
            {
                // The result of Init is not checked, so the loop runs whether or not the database
                // opened.
                dbHandler.Init(CHelper.GetAvapicfgDBPath());
                // The loop stops once the pages fetched cover the size. With size 3 and PageSize
                // 1, pages 1, 2 and 3 are fetched; page 4 stops the loop because (4-1)*1 = 3 is
                // not less than 3.
                while ((chunkSize.PageNumber - 1) * chunkSize.PageSize < size)
                {
                    DEContract deContract = clientChannel.GetDecompressionEngineFromMaster(chunkSize);
                    // Each fetched rule is written locally before its exclusions are requested by
                    // its display name.
                    dbHandler.AddOrUpdateWholeRule(deContract.DecompressionRule);

                    List<DEExclusionContract> exclusionContracts = clientChannel.GetDecompressionEngineExclusionFromMaster(deContract.DecompressionRule.DisplayName);
                    // A null or empty reply skips the batch insert, so rules without exclusions
                    // add nothing.
                    if (exclusionContracts != null && exclusionContracts.Count > 0)
                    {
                        List<DEExclusion> exclusions = new List<DEExclusion>();
                        foreach (DEExclusionContract exclusionContract in exclusionContracts)
                        {
                            exclusions.Add(exclusionContract.Exclusion);
                        }

                        // All exclusions for one rule are passed in one call as a list, not one by
                        // one.
                        dbHandler.AddExclusion(exclusions);
                    }

                    // The timestamp is overwritten on every page, so the caller ends up with the
                    // date of the last rule fetched.
                    timeStamp = deContract.NewUpdateDate;

                    // The page number lives in the caller's ChunkSize object, so the loop
                    // condition advances with it.
                    chunkSize.PageNumber++;
                }
            }

            // A single refresh runs after all pages are stored, rather than one per rule.
            CsForceRefresh();

            _log.Info("Retrieving decompression engine...SUCCESS");
        }
    }
}
