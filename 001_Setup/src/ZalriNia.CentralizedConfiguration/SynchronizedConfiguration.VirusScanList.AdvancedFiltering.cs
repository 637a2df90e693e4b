/*
 * Keeps the virus scan list, its priority list and the advanced filtering rules in step between a
 * master server and the other nodes of a multi-node setup. Each master method checks the master's
 * sync flag and stamps the contract's OldUpdateDate with the master's current timestamp. Unless
 * the change came from this machine, it writes the change to the local database, calls
 * CsForceRefresh and may advance the local timestamp. It then adds a transaction entry for every
 * other configured host except itself and the sender. Slave methods refuse to run during a full
 * update, apply the change and move their timestamp forward only when it matched the master's old
 * one. The Get methods return the current database content, with NewUpdateDate set to the local
 * timestamp of that module.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

using MEC.Configuration.Base;
using ZalriNia.ControlLists;
using ZalriNia.Logger;
using ZalriNia.ControlLists.AntiVirus.VirusScanList;
using ZalriNia.ControlLists.ContentFiltering.AdvancedFiltering;
using ContentFilteringRules = MEC.Configuration.Base.ContentFilteringRules;

namespace ZalriNia.CentralizedConfiguration
{
    public partial class SynchronizedConfiguration : ISynchronizedConfiguration
    {
        /// <summary>
        /// Called from master servers only.
        /// </summary>
        public void UpdateToMasterVirusScanListPriority(VSLPriorityContract vslpContract)
        {
            _log.Info(">> UpdateToMasterVirusScanListPriority()");

            // The master's ConfigurationSync flag gates the whole method: when AV configuration is
            // off, nothing is written locally and nothing is scheduled for other hosts.
            if (!CHelper.GetMasterServer().ConfigurationSync.IsAvConfigurationEnabled)
            {
                _log.Info("AV Configuration is disabled...returning");
                _log.Info("<< UpdateToMasterVirusScanListPriority()");
                return;
            }

            // Both names are lower-cased with the invariant culture before they are compared with
            // each other and with the configured host names below.
            string senderServerName = vslpContract.SenderMachineName.ToLowerInvariant();
            string localServerName = Environment.MachineName.ToLowerInvariant();

            // OldUpdateDate is overwritten with the timestamp this master held before the change,
            // so the entries queued below carry it to slaves, which compare it with their own
            // timestamp.
            vslpContract.OldUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.VirusScanListPriority);

            // When the sender is this machine, the database write, refresh and timestamp step are
            // skipped and only the forwarding loop runs.
            if (!CHelper.IsServerNameEqualToMachineName(senderServerName, localServerName))
            {
                CVSL_DBHandler virusScanlistDB;
                using (virusScanlistDB = new CDBFactory(SetupType.Enterprise).GetVirusScanListDB())
                {
                    // On an Init failure the method returns before forwarding, but the contract's
                    // OldUpdateDate has already been replaced.
                    if (!virusScanlistDB.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    // Priorities are written one at a time; the first failure returns at once, so
                    // earlier priorities stay written, with no refresh, no timestamp change and no
                    // forwarding.
                    foreach (MEC.Configuration.Base.AntiVirusRules.Priority priority in vslpContract.PriorityList)
                    {
                        if (!virusScanlistDB.UpdatePriority(priority))
                        {
                            _log.Error("Failed to update database with new list...returning");
                            _log.Info("<< UpdateToMasterVirusScanListPriority()");
                            return;
                        }
                    }
                }
                // Notify servers for changes
                CsForceRefresh();

                // The state is taken after the write, against the contract's NewUpdateDate; only
                // the Smaller state moves the local timestamp to NewUpdateDate, and any other
                // state leaves it as it is.
                TimeStampState state = ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.VirusScanListPriority, vslpContract.NewUpdateDate);
                if (state == TimeStampState.Smaller)
                {
                    _log.Info("Updating local timestamp...");
                    if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.VirusScanListPriority, vslpContract.NewUpdateDate))
                        _log.Info("Updating local timestamp...SUCCESS");
                    else
                        _log.Error("Updating local timestamp...FAILED");
                }
                // This line is reached even when the timestamp update failed; that failure is only
                // logged.
                _log.Info("Successfully added to local db");
            }

            // Example: hosts A (this master), B and C with sender B; A is skipped as local and B
            // as sender, so only C gets an Edit entry with the priority list and both dates.
            foreach (MEC.Configuration.Base.CentralizationHost server in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (CHelper.IsServerNameEqualToMachineName(server.Server, localServerName))
                    continue;
                if (CHelper.IsServerNameEqualToMachineName(server.Server, senderServerName))
                    continue;

                _log.Info("Scheduling tx for [{0}]", server.Server);
                // The whole priority list goes into one entry per host, not one entry per
                // priority.
                CMultiNodeHandler.AddEntry(vslpContract.PriorityList,
                    Module.VirusScanListPriority,
                    MultiNodeAction.Edit,
                    server.Server,
                    vslpContract.NewUpdateDate,
                    vslpContract.OldUpdateDate);
            }

            _log.Info("<< UpdateToMasterVirusScanListPriority()");
        }

        /// <summary>
        /// Called from slave servers only.
        /// </summary>
        public void UpdateToSlaveVirusScanListPriority(VSLPriorityContract vslpContract)
        {
            // The full-update check runs before the sync flag and before logging, so the exception
            // is thrown even when AV configuration is disabled; it is checked against the
            // VirusScanList module.
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.VirusScanList))
            {
                throw new Exception("A full update is running");
            }

            _log.Info(">> UpdateToSlaveVirusScanListPriority()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsAvConfigurationEnabled)
            {
                _log.Info("AV Configuration is disabled...returning");
                _log.Info("<< UpdateToSlaveVirusScanListPriority()");
                return;
            }

            // The state is read before the database is touched and compares the local priority
            // timestamp with OldUpdateDate, the master's timestamp from before the change.
            TimeStampState state = ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.VirusScanListPriority, vslpContract.OldUpdateDate);

            _log.Info("Updating local database...");
            using (CVSL_DBHandler virusScanlistDB = new CDBFactory(SetupType.Enterprise).GetVirusScanListDB())
            {
                // On an Init failure nothing is refreshed and the local timestamp is left
                // unchanged.
                if (!virusScanlistDB.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< UpdateToSlaveVirusScanListPriority()");
                    return;
                }

                foreach (MEC.Configuration.Base.AntiVirusRules.Priority priority in vslpContract.PriorityList)
                {
                    // The first failing priority stops the loop; priorities written before it stay
                    // in the database without a refresh.
                    if (!virusScanlistDB.UpdatePriority(priority))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        _log.Info("<< UpdateToSlaveVirusScanListPriority()");
                        return;
                    }
                }
            }

            // Notify servers for changes
            CsForceRefresh();

            // Success is logged only after every priority in the contract has been written.
            _log.Info("Updating local database...SUCCESS");

            // Only when the slave's timestamp equalled the master's pre-change one is it moved to
            // NewUpdateDate; in any other state the data is written but the timestamp stays put.
            if (state == TimeStampState.Equal)
            {
                _log.Info("Updating local timestamp...");
                if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.VirusScanListPriority, vslpContract.NewUpdateDate))
                    _log.Info("Updating local timestamp...SUCCESS");
                else
                    _log.Error("Updating local timestamp...FAILED");
            }

            _log.Info("<< UpdateToSlaveVirusScanListPriority()");
        }

        /// <summary>
        /// Called from slave servers only.
        /// </summary>
        public VSLPriorityContract GetVirusScanListPriorityListFromMaster()
        {
            _log.Info(">> GetVirusScanListPriorityListFromMaster");

            VSLPriorityContract vslpContract = new VSLPriorityContract();
            // The timestamp is read before the rules are queried and becomes the NewUpdateDate the
            // caller receives with the list.
            vslpContract.NewUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.VirusScanListPriority);

            // No ConfigurationSync check is made here, so the list is returned whatever the AV
            // flag says.
            using (CVSL_DBHandler virusScanlistDB = new CDBFactory(SetupType.Enterprise).GetVirusScanListDB())
            {
                virusScanlistDB.Init(CHelper.GetAvapicfgDBPath());
                List<MEC.Configuration.Base.AntiVirusRules.Priority> lstPriority = virusScanlistDB.GetVirusScanListPriorityRules();
                // Priorities are appended to the contract in the order
                // GetVirusScanListPriorityRules returns them.
                foreach (MEC.Configuration.Base.AntiVirusRules.Priority priority in lstPriority)
                {
                    vslpContract.PriorityList.Add(priority);
                }
            }

            _log.Info("<< GetVirusScanListPriorityListFromMaster");

            return vslpContract;
        }

        /// <summary>
        /// Called from master servers only.
        /// </summary>
        public void UpdateToMasterVirusScanList(VSLContract vslContract)
        {
            _log.Info(">> UpdateToMasterVirusScanList()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsAvConfigurationEnabled)
            {
                _log.Info("AV Configuration is disabled...returning");
                _log.Info("<< UpdateToMasterVirusScanList()");
                return;
            }

            string senderServerName = vslContract.SenderMachineName.ToLowerInvariant();
            string localServerName = Environment.MachineName.ToLowerInvariant();

            // As with the priority list, the contract leaves carrying the master's timestamp for
            // this module from before the change.
            vslContract.OldUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.VirusScanList);

            // A change that came from this machine is only forwarded; the local write and
            // timestamp step run only for changes from other servers.
            if (!CHelper.IsServerNameEqualToMachineName(senderServerName, localServerName))
            {
                CVSL_DBHandler virusScanlistDB;
                using (virusScanlistDB = new CDBFactory(SetupType.Enterprise).GetVirusScanListDB())
                {
                    if (!virusScanlistDB.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    // The whole scan list is written with one UpdateRule call; on failure nothing
                    // is refreshed or forwarded.
                    if (!virusScanlistDB.UpdateRule(vslContract.VirusScanList))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                }

                // Notify servers for changes
                CsForceRefresh();

                // Only a Smaller state moves the master's VirusScanList timestamp to the
                // contract's NewUpdateDate.
                TimeStampState state = ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.VirusScanList, vslContract.NewUpdateDate);
                if (state == TimeStampState.Smaller)
                {
                    _log.Info("Updating local timestamp...");
                    if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.VirusScanList, vslContract.NewUpdateDate))
                        _log.Info("Updating local timestamp...SUCCESS");
                    else
                        _log.Error("Updating local timestamp...FAILED");
                }
                _log.Info("Successfully added to local db");
            }

            // Each host other than this machine and the sender gets an Edit entry holding the full
            // scan list with NewUpdateDate and the master's old timestamp.
            foreach (MEC.Configuration.Base.CentralizationHost server in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (CHelper.IsServerNameEqualToMachineName(server.Server, localServerName))
                    continue;
                if (CHelper.IsServerNameEqualToMachineName(server.Server, senderServerName))
                    continue;

                _log.Info("Scheduling tx for [{0}]", server.Server);
                CMultiNodeHandler.AddEntry(vslContract.VirusScanList,
                    Module.VirusScanList,
                    MultiNodeAction.Edit,
                    server.Server,
                    vslContract.NewUpdateDate,
                    vslContract.OldUpdateDate);
            }
            
            _log.Info("<< UpdateToMasterVirusScanList()");
        }

        /// <summary>
        /// Called from slave servers only.
        /// </summary>
        public void UpdateToSlaveVirusScanList(VSLContract vslContract)
        {
            // A running full update for VirusScanList makes this call throw before any logging or
            // flag check.
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.VirusScanList))
            {
                throw new Exception("A full update is running");
            }

            _log.Info(">> UpdateToSlaveVirusScanList()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsAvConfigurationEnabled)
            {
                _log.Info("AV Configuration is disabled...returning");
                _log.Info("<< UpdateToSlaveVirusScanList()");
                return;
            }

            // The state compares the local VirusScanList timestamp with the OldUpdateDate the
            // master set, and it is taken before the write.
            TimeStampState state = ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.VirusScanList, vslContract.OldUpdateDate);

            _log.Info("Updating local database...");
            using (CVSL_DBHandler virusScanlistDB = new CDBFactory(SetupType.Enterprise).GetVirusScanListDB())
            {
                if (!virusScanlistDB.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< UpdateToSlaveVirusScanList()");
                    return;
                }

                // On failure the method returns with no refresh and the timestamp untouched.
                if (!virusScanlistDB.UpdateRule(vslContract.VirusScanList))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< UpdateToSlaveVirusScanList()");
                    return;
                }
            }

            // Notify servers for changes
            CsForceRefresh();

            _log.Info("Updating local database...SUCCESS");

            // The timestamp moves to NewUpdateDate only in the Equal state; the list itself has
            // already been written in every state that reaches here.
            if (state == TimeStampState.Equal)
            {
                _log.Info("Updating local timestamp...");
                if(ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.VirusScanList, vslContract.NewUpdateDate))
                    _log.Info("Updating local timestamp...SUCCESS");
                else
                    _log.Error("Updating local timestamp...FAILED");
            }

            _log.Info("<< UpdateToSlaveVirusScanList()");
        }

        /// <summary>
        /// Called from slave servers only.
        /// </summary>
        public VSLContract GetVirusScanListFromMaster()
        {
            _log.Info(">> GetVirusScanListFromMaster");

            VSLContract vslContract = new VSLContract();
            // NewUpdateDate carries the local VirusScanList timestamp that was current when the
            // list was read.
            vslContract.NewUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.VirusScanList);

            using (CVSL_DBHandler virusScanlistDB = new CDBFactory(SetupType.Enterprise).GetVirusScanListDB())
            {
                virusScanlistDB.Init(CHelper.GetAvapicfgDBPath());
                // The scan list replaces whatever VirusScanList the new contract held.
                vslContract.VirusScanList = virusScanlistDB.GetVirusScanRule();
            }

            _log.Info("<< GetVirusScanListFromMaster");

            return vslContract;
        }

        /// <summary>
        /// Returns how many advanced filtering rules the local database holds.
        /// </summary>
        public int GetAdvancedFilteringSizeFromMaster()
        {
            _log.Info(">> GetAdvancedFilteringSizeFromMaster()");

            // When advanced filtering sync is disabled, the result is 0, the same value an empty
            // rule table gives.
            if (!CHelper.GetMasterServer().ConfigurationSync.IsAdvancedFilteringEnabled)
            {
                _log.Info("Advanced Filtering is disabled...returning");
                _log.Info("<< GetAdvancedFilteringSizeFromMaster()");
                return 0;
            }

            int size = 0;
            using (CAdvFltr_DBHandler advFltrDB = new CDBFactory(SetupType.Enterprise).GetAdvancedFilteringDB())
            {
                // If Init fails, size stays 0, so a failed database open also reads as no rules.
                if (advFltrDB.Init(CHelper.GetAvapicfgDBPath()))
                {
                    size = advFltrDB.GetNumberOfAdvancedFilteringRules();
                }
            }

            _log.Info("Advanced Filtering Size [{0}]", size);
            _log.Info("<< GetAdvancedFilteringSizeFromMaster()");

            return size;
        }

        /// <summary>
        /// Called from slave servers only.
        /// </summary>
        public ACFContract GetAdvancedFilteringFromMaster(ChunkSize cs)
        {
            _log.Info(">> GetAdvancedFilteringFromMaster");
            // The ChunkSize fields are logged before use, so a null cs throws here.
            _log.Info("Requesting Page [{0}]", cs.PageNumber);
            _log.Info("Page Size [{0}]", cs.PageSize);

            ACFContract acfContract = new ACFContract();
            // NewUpdateDate is the local AdvancedFiltering timestamp, read before the page is
            // fetched.
            acfContract.NewUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.AdvancedFiltering);

            using (CAdvFltr_DBHandler advFltrDB = new CDBFactory(SetupType.Enterprise).GetAdvancedFilteringDB())
            {
                advFltrDB.Init(CHelper.GetAvapicfgDBPath());
                // PageNumber and PageSize are passed to the database handler unchanged; no
                // sync-flag check is made in this method.
                acfContract.AdvancedRule = advFltrDB.GetAdvancedFilteringRule(cs.PageNumber, cs.PageSize);
            }

            _log.Info("<< GetAdvancedFilteringFromMaster");

            return acfContract;
        }

        /// <summary>
        /// Called from master servers only.
        /// </summary>
        public void AddToMasterAdvancedFilteringRule(ACFContract acfContract)
        {
            // DisplayName is read before the flag check, so a contract without an AdvancedRule
            // throws even when advanced filtering is disabled.
            _log.Info(">> AddToMasterAdvancedFilteringRule(Rule Name [{0}])", acfContract.AdvancedRule.DisplayName);

            if (!CHelper.GetMasterServer().ConfigurationSync.IsAdvancedFilteringEnabled)
            {
                _log.Info("Advanced Filtering is disabled...returning");
                _log.Info("<< AddToMasterAdvancedFilteringRule()");
                return;
            }

            string senderServerName = acfContract.SenderMachineName.ToLowerInvariant();
            string localServerName = Environment.MachineName.ToLowerInvariant();

            // The master's AdvancedFiltering timestamp from before the change goes to the slaves
            // as OldUpdateDate.
            acfContract.OldUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.AdvancedFiltering);
            
            // A rule sent by this machine itself skips AddRule and goes straight to the forwarding
            // loop.
            if (!CHelper.IsServerNameEqualToMachineName(senderServerName, localServerName))
            {
                CAdvFltr_DBHandler advFltrDB;
                using (advFltrDB = new CDBFactory(SetupType.Enterprise).GetAdvancedFilteringDB())
                {
                    if (!advFltrDB.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    // If AddRule fails, the method returns without refreshing or scheduling any
                    // host.
                    if (!advFltrDB.AddRule(acfContract.AdvancedRule))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                }

                // Notify servers for changes
                CsForceRefresh();

                // Only a Smaller state moves the local AdvancedFiltering timestamp to the
                // contract's NewUpdateDate.
                TimeStampState state = ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.AdvancedFiltering, acfContract.NewUpdateDate);
                if (state == TimeStampState.Smaller)
                {
                    _log.Info("Updating local timestamp...");
                    if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.AdvancedFiltering, acfContract.NewUpdateDate))
                        _log.Info("Updating local timestamp...SUCCESS");
                    else
                        _log.Error("Updating local timestamp...FAILED");
                }
                _log.Info("Successfully added to local db");
            }

            foreach (MEC.Configuration.Base.CentralizationHost server in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (CHelper.IsServerNameEqualToMachineName(server.Server, localServerName))
                    continue;
                if (CHelper.IsServerNameEqualToMachineName(server.Server, senderServerName))
                    continue;

                _log.Info("Scheduling tx for [{0}]", server.Server);
                // Rules added here are queued with MultiNodeAction.Add, while the update path
                // below queues Edit for the same module.
                CMultiNodeHandler.AddEntry(acfContract.AdvancedRule,
                    Module.AdvancedFiltering,
                    MultiNodeAction.Add,
                    server.Server,
                    acfContract.NewUpdateDate,
                    acfContract.OldUpdateDate);
            }

            _log.Info("<< AddToMasterAdvancedFilteringRule()");
        }

        /// <summary>
        /// Called from slave servers only.
        /// </summary>
        public void AddToSlaveAdvancedFilteringRule(ACFContract acfContract)
        {
            // Shares the slave path with the update method; only the lambda differs, and here it
            // calls AddRule.
            ModifySlaveAdvancedFilteringRule(acfContract,
                                             "AddToSlaveAdvancedFilteringRule",
                                             (handler, filtering) => handler.AddRule(filtering));
        }

        /// <summary>
        /// Common slave path for adding or updating an advanced filtering rule, where modifyDb
        /// chooses the handler call and reports success as a bool.
        /// </summary>
        private void ModifySlaveAdvancedFilteringRule(ACFContract acfContract, string methodName,
             Func<CAdvFltr_DBHandler, ContentFilteringRules.AdvancedFiltering, bool> modifyDb)
        {
            // A full update is running, fail!
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.AdvancedFiltering))
            {
                // This throws InvalidOperationException, whereas the virus scan list slave methods
                // throw a plain Exception for the same condition.
                throw new InvalidOperationException("A full update is running");
            }

            // The null check on the contract runs only after the full-update check, so a null
            // contract during a full update still gets the full-update exception.
            ArgumentIsNotNull(acfContract, "acfContract");

            // When Validate returns false the method returns with no database change; the flag is
            // passed as a lambda rather than as a value read here.
            if (!Validate(methodName, acfContract.AdvancedRule.DisplayName,
                    () => CHelper.GetMasterServer().ConfigurationSync.IsAdvancedFilteringEnabled,
                    "Advanced Filtering is disabled...returning")) return;

            // Building the lambda runs nothing; the database is opened and changed only when
            // ModifySlave invokes updateDatabase, using the factory selector, the chosen
            // modification and Init on the avapicfg path.
            Func<bool> updateDatabase = () => UpdateDatabase(methodName,
                                                      dbFactory => dbFactory.GetAdvancedFilteringDB(),
                                                      handler => modifyDb(handler, acfContract.AdvancedRule),
                                                      handler => handler.Init(CHelper.GetAvapicfgDBPath()));

            // ModifySlave gets the contract, the AdvancedFiltering module, the deferred database
            // step, InitializeAdvancedFilteringDownload and CsForceRefresh as method groups, and
            // decides when each of them runs.
            ModifySlave(acfContract,
                        methodName,
                        Module.AdvancedFiltering,
                        () => updateDatabase(),
                        InitializeAdvancedFilteringDownload,
                        CsForceRefresh);
        }

        /// <summary>
        /// Called from master servers only.
        /// </summary>
        public void UpdateToMasterAdvancedFilteringRule(ACFContract acfContract)
        {
            // As in the add path, DisplayName is read before the sync flag is checked.
            _log.Info(">> UpdateToMasterAdvancedFilteringRule(Rule Name [{0}])", acfContract.AdvancedRule.DisplayName);

            if (!CHelper.GetMasterServer().ConfigurationSync.IsAdvancedFilteringEnabled)
            {
                _log.Info("Advanced Filtering is disabled...returning");
                _log.Info("<< UpdateToMasterAdvancedFilteringRule()");
                return;
            }

            string senderServerName = acfContract.SenderMachineName.ToLowerInvariant();
            string localServerName = Environment.MachineName.ToLowerInvariant();

            // OldUpdateDate is again set to this master's AdvancedFiltering timestamp from before
            // the change.
            acfContract.OldUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.AdvancedFiltering);

            if (!CHelper.IsServerNameEqualToMachineName(senderServerName, localServerName))
            {
                CAdvFltr_DBHandler advFltrDB;
                using (advFltrDB = new CDBFactory(SetupType.Enterprise).GetAdvancedFilteringDB())
                {
                    if (!advFltrDB.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    // UpdateRule changes an existing rule; on failure the method returns with no
                    // refresh, timestamp change or forwarding.
                    if(!advFltrDB.UpdateRule(acfContract.AdvancedRule))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                }

                // Notify servers for changes
                CsForceRefresh();

                // The local timestamp is moved to NewUpdateDate only on Smaller; a failed move is
                // logged and the method carries on to forwarding.
                TimeStampState state = ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.AdvancedFiltering, acfContract.NewUpdateDate);
                if (state == TimeStampState.Smaller)
                {
                    _log.Info("Updating local timestamp...");
                    if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.AdvancedFiltering, acfContract.NewUpdateDate))
                        _log.Info("Updating local timestamp...SUCCESS");
                    else
                        _log.Error("Updating local timestamp...FAILED");
                }
                _log.Info("Successfully added to local db");
            }

            foreach (MEC.Configuration.Base.CentralizationHost server in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (CHelper.IsServerNameEqualToMachineName(server.Server, localServerName))
                    continue;
                if (CHelper.IsServerNameEqualToMachineName(server.Server, senderServerName))
                    continue;

                _log.Info("Scheduling tx for [{0}]", server.Server);
                // Each remaining host gets an Edit entry carrying the rule with NewUpdateDate and
                // the master's old timestamp.
                CMultiNodeHandler.AddEntry(acfContract.AdvancedRule,
                    Module.AdvancedFiltering,
                    MultiNodeAction.Edit,
                    server.Server,
                    acfContract.NewUpdateDate,
                    acfContract.OldUpdateDate);
            }

            _log.Info("<< UpdateToMasterAdvancedFilteringRule()");
        }

        /// <summary>
        /// Called from slave servers only.
        /// </summary>
        public void UpdateToSlaveAdvancedFilteringRule(ACFContract acfContract)
        {
            // Uses the same slave path as the add method, with a lambda that calls UpdateRule on
            // the handler.
            ModifySlaveAdvancedFilteringRule(acfContract,
                                             "UpdateToSlaveAdvancedFilteringRule",
                                             (handler, filtering) => handler.UpdateRule(filtering));
        }
    }
}
