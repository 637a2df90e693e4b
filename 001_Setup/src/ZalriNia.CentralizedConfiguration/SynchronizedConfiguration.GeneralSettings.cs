/*
 * Applies general-settings rule changes (add, update, delete) on master and slave nodes, serves
 * paged reads of those rules, and serves decompression-engine reads and adds. Each master method
 * checks that the feature is enabled and stamps the contract's OldUpdateDate with the local
 * ControlLists timestamp. It writes the rule to the local database unless the request came from
 * this machine, then queues the same action for every other host except this one and the sender.
 * Slave methods refuse work while a full update runs and compare the contract's timestamps with
 * the local one. Depending on the result they apply the change, skip it, or start a full download
 * on a background thread. Every database write is followed by CsForceRefresh and, for some
 * timestamp states, by writing NewUpdateDate as the new local timestamp.
 */
using System;
using System.Threading;
using ZalriNia.ControlLists;
using MEC.Configuration.Base;
using ZalriNia.Logger;

namespace ZalriNia.CentralizedConfiguration
{
    public partial class SynchronizedConfiguration : ISynchronizedConfiguration
    {
        #region Implementation of ISynchronizedConfiguration

        /// <summary>
        /// Returns one page of general-settings rules, chosen by cs.PageNumber and cs.PageSize,
        /// together with the current ControlLists timestamp as NewUpdateDate. Each call reads a
        /// fresh timestamp, so pages fetched in separate calls can carry different NewUpdateDate
        /// values.
        /// </summary>
        public GeneralSettingsSyncContract   GetGeneralSettingsFromMaster(ChunkSize cs)
        {
            _log.Info(">> GetGeneralSettingsFromMaster");
            _log.Info("Requesting Page [{0}]", cs.PageNumber);
            _log.Info("Page Size [{0}]", cs.PageSize);
            
            var Test = new GeneralSettingsSyncContract();
            Test.NewUpdateDate = CHelper.GetCurrentTimeStamp(Module.ControlLists);
            // The handler is disposed at the end of the using block, so the database is opened and
            // released on every page request.
            using(var dbHandler = new CDBFactory(SetupType.CentralizedManagementConsole).GetGeneralSettingsDB())
            {
                dbHandler.Init(CHelper.GetAvapicfgDBPath());
                Test.GeneralSettingsSync = dbHandler.GetGeneralSettingsRule(cs.PageNumber, cs.PageSize);
            }
            _log.Info("<< GetGeneralSettingsFromMaster");
            return Test;
        }

        /// <summary>
        /// Entry point on the master for a new general-settings rule; ID is read for logging before
        /// any check, so a null GeneralSettingsSync throws here.
        /// </summary>
        public void AddToMasterGeneralSettingsRule(GeneralSettingsSyncContract stContract)
        {
            _log.Info(">> AddToMasterGeneralSettingsRule(Rule Name [{0}])", stContract.GeneralSettingsSync.ID.ToString());

            if(!CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled)
            {
                _log.Info("General Settings is disabled...returning");
                _log.Info("<< AddToMasterGeneralSettingsRule()");
                return;
            }

            // Both names are lowered with ToLowerInvariant before comparison, so a sender sent as
            // "NODE1" compares against "node1" for the local-write check and the host loop.
            var senderServerName = stContract.SenderMachineName.ToLowerInvariant();
            var currentMachineName = Environment.MachineName.ToLowerInvariant();

            // OldUpdateDate is overwritten with this node's timestamp before anything else;
            // receivers of the queued entries compare it against their own timestamp to decide
            // between applying the rule and a full download.
            stContract.OldUpdateDate = CHelper.GetCurrentTimeStamp(Module.ControlLists);

            // When the sender is this machine the local write is skipped and only the fan-out
            // below runs.
            if (!CHelper.IsServerNameEqualToMachineName(senderServerName, currentMachineName))
            {
                using (var dbHandler = new CDBFactory(SetupType.CentralizedManagementConsole).GetGeneralSettingsDB())
                {
                    if (!dbHandler.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        // Returning here also skips the fan-out loop, so a failed local write
                        // means no other host gets an entry.
                        return;
                    }
                    if (!dbHandler.AddRule(stContract.GeneralSettingsSync))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                }
                // Runs only after AddRule succeeds; the timestamp is then advanced only when the
                // state for NewUpdateDate is TheLargerThenOldTimestamp.
                CsForceRefresh();
                var tsState = CHelper.GetTimeStampState(Module.ControlLists, stContract.NewUpdateDate);
                if (tsState == TimeStampState.TheLargerThenOldTimestamp)
                {
                    _log.Info("Updating local timestamp...");
                    if (CHelper.UpdateLocalTimestamp(Module.ControlLists, stContract.NewUpdateDate))
                        _log.Info("Updating local timestamp...SUCCESS");
                    else
                        _log.Error("Updating local timestamp...FAILED");
                }
                _log.Info("Successfully added to local db");
            }


            // Queues the action for each host except this machine and the sender. Example: hosts
            // A, B and C, with this machine B and sender A, give one entry, for C.
            foreach (var cHost in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (CHelper.IsServerNameEqualToMachineName(cHost.Server, currentMachineName))
                    continue;
                if (CHelper.IsServerNameEqualToMachineName(cHost.Server, senderServerName))
                    continue;
                _log.Info("Scheduling tx for [{0}]", cHost.Server);
                CMultiNodeHandler.AddEntry(stContract.GeneralSettingsSync, Module.ControlLists, MultiNodeAction.Add, cHost.Server, stContract.NewUpdateDate, stContract.OldUpdateDate);
            }
            _log.Info("<< AddToMasterGeneralSettingsRule()");
        }

        /// <summary>
        /// Slave-side add: applies a rule pushed by the master, or falls back to a full download
        /// when the timestamps do not line up.
        /// </summary>
        public void AddToSlaveGeneralSettingsRule(GeneralSettingsSyncContract stContract)
        {

            // Throws instead of returning, so the caller sees a failure while a full ControlLists
            // update is in progress on this machine.
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.ControlLists))
                throw new Exception("A full update is running");

            _log.Info(">> AddToSlaveGeneralSettingsRule(Rule Name [{0}])", stContract.GeneralSettingsSync.ID.ToString());

            if (!CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled)
            {
                _log.Info("General Settings is disabled...returning");
                _log.Info("<< AddToSlaveGeneralSettingsRule()");
                return;
            }

            // The state is computed from OldUpdateDate, the master's timestamp at the moment it
            // sent the change, not from NewUpdateDate.
            var tsState = CHelper.GetTimeStampState(Module.ControlLists, stContract.OldUpdateDate);
            if (tsState == TimeStampState.TheLargerThenOldTimestamp)
            {
                _log.Warn("Local timestamp is smaller then the old timestamp...forcing a full download.");
                _log.Info("<< AddToSlaveGeneralSettingsRule()");
                // The download runs on a new thread that is not joined; the method returns at
                // once, and the pushed rule is not written, leaving the full download to bring the
                // database in line.
                var workerThread = new Thread(() => LogDownloadFailure(InitializeGeneralSettingsDownload));
                workerThread.Start();
                return;
            }

            _log.Info("Updating local database...");
            using(var dbHandler = new CDBFactory(SetupType.CentralizedManagementConsole).GetGeneralSettingsDB())
            {
                if(!dbHandler.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< AddToSlaveGeneralSettingsRule()");
                    return;
                }
                // On any database failure the method returns without refreshing or touching the
                // local timestamp.
                if(!dbHandler.AddRule(stContract.GeneralSettingsSync))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< AddToSlaveGeneralSettingsRule()");
                    return;
                }
            }
            CsForceRefresh();

            _log.Info("Updating local database...SUCCESS");
            // Only the NewTimeStampIsEqualOrLargerThenLocalTimeStamp state advances the local
            // timestamp, and the value written is NewUpdateDate even though the state came from
            // OldUpdateDate.
            if (tsState == TimeStampState.NewTimeStampIsEqualOrLargerThenLocalTimeStamp)
            {
                _log.Info("Updating local timestamp...");
                if (CHelper.UpdateLocalTimestamp(Module.ControlLists, stContract.NewUpdateDate))
                    _log.Info("Updating local timestamp...SUCCESS");
                else 
                    _log.Error("Updating local timestamp...FAILED");
            }
            _log.Info("<< AddToSlaveGeneralSettingsRule()");
        }

        /// <summary>
        /// Master-side update: same flow as the add, plus an early exit when this node already
        /// holds a newer general-settings timestamp.
        /// </summary>
        public void UpdateToMasterGeneralSettingsRule(GeneralSettingsSyncContract stContract)
        {
            _log.Info(">> UpdateToMasterGeneralSettingsRule(Rule Name [{0}])", stContract.GeneralSettingsSync.ID.ToString());

            if(!CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled)
            {
                _log.Info("General settings is disabled...returning");
                _log.Info("<< UpdateToMasterGeneralSettingsRule()");
                return;
            }

             var senderServerName = stContract.SenderMachineName.ToLowerInvariant();
            var currentMachineName = Environment.MachineName.ToLowerInvariant();

            // Set before the newer-timestamp check, so the early exit below overwrites it again.
            stContract.OldUpdateDate = CHelper.GetCurrentTimeStamp(Module.ControlLists);

            // When NewUpdateDate compares as smaller than the local timestamp, nothing is written
            // and nothing is queued for other hosts.
            if (CHelper.GetTimeStampState(Module.ControlLists, stContract.NewUpdateDate) ==
                TimeStampState.NewTimeStampIsSmallerThenOldTimeStamp)
            {
                _log.Info("This server has a newer version of the module General Settings, skipping update.");

                _log.Info("<< UpdateToMasterGeneralSettingsRule()");
                // The caller's contract is changed in place: OldUpdateDate now equals
                // NewUpdateDate on return.
                stContract.OldUpdateDate = stContract.NewUpdateDate;
                return;
            }

            if (!CHelper.IsServerNameEqualToMachineName(senderServerName, currentMachineName))
            {
                using (var dbHandler = new CDBFactory(SetupType.CentralizedManagementConsole).GetGeneralSettingsDB())
                {
                    if (!dbHandler.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }
                    // UpdateRule replaces the stored rule; a false result returns before the
                    // refresh, the timestamp update and the fan-out.
                    if (!dbHandler.UpdateRule(stContract.GeneralSettingsSync))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                }
                CsForceRefresh();
                var tsState = CHelper.GetTimeStampState(Module.ControlLists, stContract.NewUpdateDate);
                if (tsState == TimeStampState.TheLargerThenOldTimestamp)
                {
                    _log.Info("Updating local timestamp...");
                    if (CHelper.UpdateLocalTimestamp(Module.ControlLists, stContract.NewUpdateDate))
                        _log.Info("Updating local timestamp...SUCCESS");
                    else
                        _log.Error("Updating local timestamp...FAILED");
                }
                _log.Info("Successfully added to local db");
            }


            // Queues MultiNodeAction.Update for each host other than this machine and the sender,
            // carrying both timestamps.
            foreach (var cHost in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (CHelper.IsServerNameEqualToMachineName(cHost.Server, currentMachineName))
                    continue;
                if (CHelper.IsServerNameEqualToMachineName(cHost.Server, senderServerName))
                    continue;
                _log.Info("Scheduling tx for [{0}]", cHost.Server);
                CMultiNodeHandler.AddEntry(stContract.GeneralSettingsSync, Module.ControlLists, MultiNodeAction.Update, cHost.Server, stContract.NewUpdateDate, stContract.OldUpdateDate);
            }
            _log.Info("<< UpdateToMasterGeneralSettingsRule()");
        }

        /// <summary>
        /// Slave-side update: like the slave add, with an extra check that skips the change when
        /// the local timestamp is already newer.
        /// </summary>
        public void UpdateToSlaveGeneralSettingsRule(GeneralSettingsSyncContract stContract)
        {
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.ControlLists))
                throw new Exception("A full update is running");

            _log.Info(">> UpdateToSlaveGeneralSettingsRule(Rule Name [{0}])", stContract.GeneralSettingsSync.ID.ToString());

            if(!CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled)
            {
                _log.Info("General Settings is disabled...returning");
                _log.Info("<< UpdateToSlaveGeneralSettingsRule()");
                return;
            }

            // Computed first but used only after the newer-timestamp check, so an outdated
            // NewUpdateDate wins over a full download.
            var tsState = CHelper.GetTimeStampState(Module.ControlLists, stContract.OldUpdateDate);

            if (CHelper.GetTimeStampState(Module.ControlLists, stContract.NewUpdateDate) == TimeStampState.NewTimeStampIsSmallerThenOldTimeStamp)
            {
                _log.Info("This server has a newer version of the module General Settings, skipping update.");
                _log.Info("<< UpdateToSlaveGeneralSettingsRule()");
                // Leaves the contract with OldUpdateDate equal to NewUpdateDate, as the master
                // update does.
                stContract.OldUpdateDate = stContract.NewUpdateDate;
                return;
            }
 
            if (tsState == TimeStampState.TheLargerThenOldTimestamp)
            {
                _log.Warn("Local timestamp is smaller then the old timestamp...forcing a full download.");
                _log.Info("<< UpdateToSlaveGeneralSettingsRule()");
                // Same background full download as in the slave add; the pushed update is dropped
                // in favor of it.
                var workerThread = new Thread(() => LogDownloadFailure(InitializeGeneralSettingsDownload));
                workerThread.Start();
                return;
            }

            _log.Info("Updating local database...");
            using (var dbHandler = new CDBFactory(SetupType.CentralizedManagementConsole).GetGeneralSettingsDB())
            {
                if(!dbHandler.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< UpdateToSlaveGeneralSettingsRule()");
                    return;
                }
                // A failed UpdateRule returns without refreshing, so the in-memory view keeps the
                // previous rule.
                if(!dbHandler.UpdateRule(stContract.GeneralSettingsSync))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< UpdateToSlaveGeneralSettingsRule()");
                    return;
                }
            }
            CsForceRefresh();

            _log.Info("Updating local database...SUCCESS");
            // As in the slave add, only this state writes NewUpdateDate as the local timestamp.
            if (tsState == TimeStampState.NewTimeStampIsEqualOrLargerThenLocalTimeStamp)
            {
                _log.Info("Updating local timestamp...");
                if (CHelper.UpdateLocalTimestamp(Module.ControlLists, stContract.NewUpdateDate))
                    _log.Info("Updating local timestamp...SUCCESS");
                else
                    _log.Error("Updating local timestamp...FAILED");
            }
            _log.Info("<< UpdateToSlaveGeneralSettingsRule()");
        }

        /// <summary>
        /// Master-side delete: mirrors the master add with DeleteRule and MultiNodeAction.Delete.
        /// </summary>
        public void DeleteFromMasterGeneralSettingsRule(GeneralSettingsSyncContract stContract)
        {
            _log.Info(">> DeleteFromMasterGeneralSettingsRule(Rule Name [{0}])", stContract.GeneralSettingsSync.ID.ToString());

            if(!CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled)
            {
                _log.Info("General setting is disabled...returning");
                _log.Info("<< DeleteFromMasterGeneralSettingsRule()");
                return;
            }

            var senderServerName = stContract.SenderMachineName.ToLowerInvariant();
            var currentMachineName = Environment.MachineName.ToLowerInvariant();

            stContract.OldUpdateDate = CHelper.GetCurrentTimeStamp(Module.ControlLists);

            // A sender equal to this machine skips the local delete but still drives the fan-out
            // below.
            if (!CHelper.IsServerNameEqualToMachineName(senderServerName, currentMachineName))
            {
                using (var dbHandler = new CDBFactory(SetupType.CentralizedManagementConsole).GetGeneralSettingsDB())
                {
                    if (!dbHandler.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }
                    if (!dbHandler.DeleteRule(stContract.GeneralSettingsSync))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        // Leaving here skips the refresh, the timestamp update and the scheduling
                        // of other hosts.
                        return;
                    }
                    _log.Info("Successfully deleted from local db");
                }
                CsForceRefresh();
                // The local timestamp moves to NewUpdateDate only when the state is
                // TheLargerThenOldTimestamp.
                var tsState = CHelper.GetTimeStampState(Module.ControlLists, stContract.NewUpdateDate);
                if (tsState == TimeStampState.TheLargerThenOldTimestamp)
                {
                    _log.Info("Updating local timestamp...");
                    if (CHelper.UpdateLocalTimestamp(Module.ControlLists, stContract.NewUpdateDate))
                        _log.Info("Updating local timestamp...SUCCESS");
                    else
                        _log.Error("Updating local timestamp...FAILED");
                }
            }


            // Each remaining host gets a Delete entry holding the rule object, so the receiving
            // node can pick the rule out of the contract it is sent.
            foreach (var cHost in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (CHelper.IsServerNameEqualToMachineName(cHost.Server, currentMachineName))
                    continue;
                if (CHelper.IsServerNameEqualToMachineName(cHost.Server, senderServerName))
                    continue;
                _log.Info("Scheduling tx for [{0}]", cHost.Server);
                CMultiNodeHandler.AddEntry(stContract.GeneralSettingsSync, Module.ControlLists, MultiNodeAction.Delete, cHost.Server, stContract.NewUpdateDate, stContract.OldUpdateDate);
            }
            _log.Info("<< DeleteFromMasterGeneralSettingsRule()");
        }

        /// <summary>
        /// Slave-side delete: same gate, timestamp check and fallback as the slave add, applying
        /// DeleteRule instead.
        /// </summary>
        public void DeleteFromSlaveGeneralSettingsRule(GeneralSettingsSyncContract stContract)
        {

            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.ControlLists))
                throw new Exception("A full update is running");

            _log.Info(">> DeleteFromMasterGeneralSettingsRule(Rule Name [{0}])", stContract.GeneralSettingsSync.ID.ToString());

            if(!CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled)
            {
                _log.Info("General settings is disabled...returning");
                _log.Info("<< DeleteFromSlaveGeneralSettingsRule()");
                return;
            }

            // Unlike the slave update, there is no check against NewUpdateDate, so a delete is
            // applied whenever the state is not TheLargerThenOldTimestamp.
            var tsState = CHelper.GetTimeStampState(Module.ControlLists, stContract.OldUpdateDate);

            if (tsState == TimeStampState.TheLargerThenOldTimestamp)
            {
                _log.Warn("Local timestamp is smaller then the old timestamp...forcing a full download.");
                _log.Info("<< DeleteFromSlaveGeneralSettingsRule()");
                // The full download replaces the pushed delete; this method returns before the
                // thread finishes.
                var workerThread = new Thread(() => LogDownloadFailure(InitializeGeneralSettingsDownload));
                workerThread.Start();
                return;
            }

            _log.Info("Updating local database...");
            using (var dbHandler = new CDBFactory(SetupType.CentralizedManagementConsole).GetGeneralSettingsDB())
            {
                if(!dbHandler.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< DeleteFromSlaveGeneralSettingsRule()");
                    return;
                }
                if(!dbHandler.DeleteRule(stContract.GeneralSettingsSync))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< DeleteFromSlaveGeneralSettingsRule()");
                    return;
                }
            }
            CsForceRefresh();

            _log.Info("Updating local database...SUCCESS");
            // Only NewTimeStampIsEqualOrLargerThenLocalTimeStamp advances the local timestamp
            // after the delete.
            if (tsState == TimeStampState.NewTimeStampIsEqualOrLargerThenLocalTimeStamp)
            {
                _log.Info("Updating local timestamp...");
                if (CHelper.UpdateLocalTimestamp(Module.ControlLists, stContract.NewUpdateDate))
                    _log.Info("Updating local timestamp...SUCCESS");
                else
                    _log.Error("Updating local timestamp...FAILED");
            }
            _log.Info("<< DeleteFromSlaveGeneralSettingsRule()");
        }

        /// <summary>
        /// Reports how many decompression-engine rules the master holds; 0 is returned when the
        /// feature is disabled, when Init fails, or when there are no rules.
        /// </summary>
        public int GetDecompressionEngineSizeFromMaster()
        {
            _log.Info(">> GetDecompressionEngineSizeFromMaster()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsDecompressionEnabled)
            {
                _log.Info("Decompression Engine is disabled...returning");
                _log.Info("<< GetDecompressionEngineSizeFromMaster()");
                return 0;
            }

            var deSize = 0;
            using (var deHndlr = new CDBFactory(SetupType.CentralizedManagementConsole).GetDecompressionEngineDB())
            {
                // When Init returns false the rule count is not read and deSize stays 0.
                if (deHndlr.Init(CHelper.GetAvapicfgDBPath()))
                    deSize = deHndlr.GetNumberOfDecompressionEngineRules();
            }

            _log.Info("Decompression Engine Size [{0}]", deSize);
            _log.Info("<< GetDecompressionEngineSizeFromMaster()");
            return deSize;
        }

        /// <summary>
        /// Returns one page of decompression-engine rules and the DecompressionEngine timestamp,
        /// read before the page is fetched.
        /// </summary>
        public DEContract GetDecompressionEngineFromMaster(ChunkSize cs)
        {
            _log.Info(">> GetDecompressionEngineFromMaster");
            _log.Info("Requesting Page [{0}]", cs.PageNumber);
            _log.Info("Page Size [{0}]", cs.PageSize);
            
            var Test = new DEContract();
            Test.NewUpdateDate = CHelper.GetCurrentTimeStamp(Module.DecompressionEngine);
            using(var dbHandler = new CDBFactory(SetupType.CentralizedManagementConsole).GetDecompressionEngineDB())
            {
                // Page number and size go to GetDecompressionEngineRule unchanged.
                dbHandler.Init(CHelper.GetAvapicfgDBPath());
                Test.DecompressionRule = dbHandler.GetDecompressionEngineRule(cs.PageNumber, cs.PageSize);
            }
            _log.Info("<< GetDecompressionEngineFromMaster");
            return Test;
        }
    
        /// <summary>
        /// Hands the add to ModifyMasterDecompressionEngineRule, with the method name for logging,
        /// MultiNodeAction.Add and a callback that calls AddRule on the handler it is given.
        /// </summary>
        public void AddToMasterDecompressionEngineRule(DEContract deContract)
        {
            ModifyMasterDecompressionEngineRule(deContract, "AddToMasterDecompressionEngineRule", MultiNodeAction.Add, (dbHandler, deCompressionEngine) => dbHandler.AddRule(deCompressionEngine));
        }

        #endregion
    }
}
