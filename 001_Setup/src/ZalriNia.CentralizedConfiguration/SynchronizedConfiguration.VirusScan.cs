/*
 * Synchronizes virus-scan rules between the master and the other nodes. UpdateToMasterVirusScan
 * stores a sender's rule in the local AV configuration database, calls CsForceRefresh, and queues
 * UPDATE entries for every node except this machine and the sender. UpdateToSlaveVirusScan applies
 * a pushed rule on a slave and adopts the new timestamp only when its own is OLD.
 * GetAllVirusScanFromMaster returns all rules, one contract each. Every database handler is
 * initialized with GetAvapicfgDBPath before use.
 */
#region NameSpaces
using System;
using System.Collections.Generic;

using ZalriNia.ControlLists;
using ZalriNia.ControlLists.AntiVirus.VirusScan;
using ZalriNia.Logger;
using MEC.Configuration.Base;
using MEC.Configuration.Base.AntiVirusRules;
#endregion

namespace ZalriNia.CentralizedConfiguration
{
    public partial class SynchronizedConfiguration
    {
        /// <summary>
        /// vclContract and its SenderMachineName must be non-null, because they are dereferenced
        /// without a check.
        /// </summary>
        public void UpdateToMasterVirusScan(VSContract vclContract)
        {
            _log.Info(">> UpdateToMasterVirusScan()");
            if (!CHelper.GetMasterServer().ConfigurationSync.IsAvConfigurationEnabled)
            {
                _log.Info("AV Configuration is disabled...returning");
                _log.Info("<< UpdateToMasterVirusScan()");
                return;
            }

            string requestServerName = vclContract.SenderMachineName.ToLowerInvariant();
            string localServerName = Environment.MachineName.ToLowerInvariant();
            // The pre-change timestamp is captured before the local one may be advanced, so queued
            // entries carry both dates.
            vclContract.OldUpdateDate = CHelper.GetCurrentTimeStamp(Module.VIRUS_SCAN);

            #region Update Master

            if (!CHelper.IsServerNameEqualToMachineName(requestServerName, localServerName))
            {
                using (var vsDbHandler = new CDBFactory().GetVirusScanDB())
                {
                    // Init must succeed before UpdateRule. Either failure returns before
                    // CsForceRefresh and before any slave entries are queued.
                    if (!vsDbHandler.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }
                    if (!vsDbHandler.UpdateRule(vclContract.VirusScan))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                }
                // Runs only after a successful write and after the handler has been disposed.
                CsForceRefresh();

                // The timestamp advances only when the sender's NewUpdateDate checks as VALID. A
                // failed timestamp write is only logged.
                var tsResult = CHelper.GetTimeStampState(Module.VIRUS_SCAN, vclContract.NewUpdateDate);
                if (tsResult == TimeStampState.VALID)
                {
                    _log.Info("Updating local timestamp...");
                    if (CHelper.UpdateLocalTimestamp(Module.VIRUS_SCAN, vclContract.NewUpdateDate))
                        _log.Info("Updating local timestamp...SUCCESS");
                    else
                        _log.Error("Updating local timestamp...FAILED");
                }
                _log.Info("Successfully added to local db");
            }
            #endregion

            #region Update slaves

            // Skips this machine and the sender. For example, with hosts A (this master), B
            // (sender) and C, only C gets an entry.
            foreach (var node in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (CHelper.IsServerNameEqualToMachineName(node.Server, localServerName))
                    continue;
                if (CHelper.IsServerNameEqualToMachineName(node.Server, requestServerName))
                    continue;

                _log.Info("Scheduling tx for [{0}]", node.Server);

                CMultiNodeHandler.AddEntry(vclContract.VirusScan, Module.VIRUS_SCAN,
                    MultiNodeAction.UPDATE, node.Server, vclContract.NewUpdateDate,
                    vclContract.OldUpdateDate);
            }

            #endregion

            _log.Info("<< UpdateToMasterVirusScan()");
        }

        public void UpdateToSlaveVirusScan(VSContract vclContract)
        {
            // Rejects the push before logging or writing anything while a full download holds this
            // module.
            if (CentralizedConfiguration.TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.VIRUS_SCAN))
            {
                throw new Exception("A full update is running");
            }
            
            _log.Info(">> UpdateToSlaveVirusScan()");
            if (!CHelper.GetMasterServer().ConfigurationSync.IsAvConfigurationEnabled)
            {
                _log.Info("AV Configuration is disabled...returning");
                _log.Info("<< UpdateToSlaveVirusScan()");
                return;
            }

            // The state is taken from the contract's OldUpdateDate before the write. The new date
            // is adopted below only when the result is OLD.
            var tsResult = CHelper.GetTimeStampState(Module.VIRUS_SCAN, vclContract.OldUpdateDate);

            _log.Info("Updating local database...");
            using (var vsDbHandler = new CDBFactory().GetVirusScanDB())
            {
                if (!vsDbHandler.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< UpdateToSlaveVirusScan()");
                    return;
                }
                if (!vsDbHandler.UpdateRule(vclContract.VirusScan))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< UpdateToSlaveVirusScan()");
                    return;
                }
            }
            // Refresh follows only a successful write.
            CsForceRefresh();
            _log.Info("Updating local database...SUCCESS");

            // For any state other than OLD, the rules stay written and the local timestamp is
            // kept.
            if (tsResult == TimeStampState.OLD)
            {
                _log.Info("Updating local timestamp...");
                if (CHelper.UpdateLocalTimestamp(Module.VIRUS_SCAN, vclContract.NewUpdateDate))
                    _log.Info("Updating local timestamp...SUCCESS");
                else
                    _log.Error("Updating local timestamp...FAILED");
            }

            _log.Info("<< UpdateToSlaveVirusList()");
        }

        /// <summary>
        /// Wraps each rule in its own VSContract. All of them share one timestamp read before the
        /// database is opened, and an empty rule set yields an empty list.
        /// </summary>
        public List<VSContract> GetAllVirusScanFromMaster()
        {
            _log.Info(">> GetAllVirusScanFromMaster");

            List<VSContract> contract = new List<VSContract>();
            var newDate = CHelper.GetCurrentTimeStamp(Module.VIRUS_SCAN);
            using (var vsDbHandler = new CDBFactory().GetVirusScanDB())
            {
                vsDbHandler.Init(CHelper.GetAvapicfgDBPath());
                var vsResults = vsDbHandler.GetVirusScanRules();
               
                foreach (var vsResult in vsResults)
                {
                    contract.Add(new VSContract() { VirusScan = vsResult, NewUpdateDate = newDate });
                }
            }
            _log.Info("<< GetAllVirusScanFromMaster");
            return contract;           
        }
    }
}
