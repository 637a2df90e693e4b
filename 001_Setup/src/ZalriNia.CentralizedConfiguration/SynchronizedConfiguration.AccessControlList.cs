/*
 * Synchronizes access-control user rules between a master server and the other nodes of a
 * multi-node setup. On the master, the Add, Update and Delete methods write the sender's user list
 * to the local access-control database (skipped when the sender is the master itself), advance the
 * local timestamp when the incoming one checks as VALID, and queue the same change for every other
 * node through CMultiNodeHandler. On a slave, the matching methods go through
 * ModifySlaveAccessControlRule, which refuses work during a full update and hands a database
 * delegate to the shared ModifySlave helper. InitializeAccessControlRuleDownload pulls the
 * master's whole rule list over WCF, and SendAccessControlRuleToMaster pushes the local list to
 * the master; both bracket their work with TrxMonitor BeginUpdateSlave and EndUpdateSlave.
 */
#region NameSpaces
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;

using ZalriNia.ControlLists;
using ZalriNia.ControlLists.GeneralSettings;
using ZalriNia.ControlLists.GeneralSettings.AccessControl;
using ZalriNia.Logger;
using ZalriNia.Utilities.WCF;
using MEC.Configuration.Base;
#endregion

namespace ZalriNia.CentralizedConfiguration
{
    public partial class SynchronizedConfiguration
    {
        /// <summary>
        /// Returns every access-control rule, stamped with the module's current timestamp as
        /// NewUpdateDate. A slave's InitializeAccessControlRuleDownload calls this through the WCF
        /// channel and then adopts that date as its own timestamp.
        /// </summary>
        public AccessControlContract GetAccessControlRulesFromMaster()
        {
            _log.Info(">> GetAccessControlRuleFromMaster");

            var contract = new AccessControlContract();
            contract.NewUpdateDate = CHelper.GetCurrentTimeStamp(Module.ACCESS_CONTROL);

            // The database handler is disposed by the using block once the rules are read.
            using (var accessControlDbHandler = new CDBFactory().GetAccessControlDB())
            {
                contract.UsersList = accessControlDbHandler.GetAccessControlRules();
            }

            _log.Info("<< GetAccessControlRuleFromMaster");
            return contract;
        }

        /// <summary>
        /// Master-side add, reached from a slave's SendAccessControlRuleToMaster. It stores the
        /// list locally unless this machine sent it, then queues an ADD for each other node.
        /// </summary>
        public void AddToMasterAccessControlRule(AccessControlContract deContract)
        {
            if (deContract == null)
            {
                throw new ArgumentNullException(nameof(deContract));
            }

            // UsersList must be non-null, because its Count is read for this log line before any
            // other check.
            _log.Info(">> AddToMasterAccessControlRule(Users count [{0}])", deContract.UsersList.Count);
            if (!CHelper.GetMasterServer().ConfigurationSync.IsAccessControlEnabled)
            {
                _log.Info("Access control is disabled...returning");
                _log.Info("<< AddToMasterAccessControlRule()");
                return;
            }

            // SenderMachineName must be set on the contract. Both names are lowercased with the
            // invariant culture before they are compared with node names.
            string requestServerName = deContract.SenderMachineName.ToLowerInvariant();
            string localServerName = Environment.MachineName.ToLowerInvariant();
            // The master's timestamp before this change is captured here, before it may be
            // advanced below. Queued slave entries then carry both the before and the after dates.
            deContract.OldUpdateDate = CHelper.GetCurrentTimeStamp(Module.ACCESS_CONTROL);

            #region Update Master
            // When the sender is this machine, the database write and the timestamp update are
            // skipped and only the fan-out to other nodes runs.
            if (!CHelper.IsServerNameEqualToMachineName(requestServerName, localServerName))
            {
                using (var accessControlDbHandler = new CDBFactory().GetAccessControlDB())
                {
                    // A failed write aborts the whole call, so no slave entries are queued for a
                    // change the master did not store.
                    if (!accessControlDbHandler.AddOrUpdateRule(deContract.UsersList))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                }

                // The local timestamp advances only when the sender's NewUpdateDate checks as
                // VALID. Otherwise the rules stay stored and the old date is kept. A failed
                // timestamp write is only logged.
                var tsResult = CHelper.GetTimeStampState(Module.ACCESS_CONTROL, deContract.NewUpdateDate);
                if (tsResult == TimeStampState.VALID)
                {
                    _log.Info("Updating local timestamp...");
                    if (CHelper.UpdateLocalTimestamp(Module.ACCESS_CONTROL, deContract.NewUpdateDate))
                        _log.Info("Updating local timestamp...SUCCESS");
                    else
                        _log.Error("Updating local timestamp...FAILED");
                }
                _log.Info("Successfully added to local db");
            }
            #endregion

            #region Update slaves

            // Each host in the node list gets an entry except this machine and the sender. For
            // example, with hosts A (this master), B (sender), C and D, entries are queued for C
            // and D only.
            foreach (var node in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (!CHelper.IsServerNameEqualToMachineName(node.Server, localServerName)
                    && !CHelper.IsServerNameEqualToMachineName(node.Server, requestServerName))
                {
                    _log.Info("Scheduling tx for [{0}]", node.Server);

                    CMultiNodeHandler.AddEntry(deContract.UsersList, Module.ACCESS_CONTROL,
                        MultiNodeAction.ADD, node.Server, deContract.NewUpdateDate,
                        deContract.OldUpdateDate);
                }
            }

            #endregion

            _log.Info("<< AddToMasterAccessControlRule()");
        }

        /// <summary>
        /// Shared body of the three slave-side entry points. modifyDb receives the access-control
        /// handler and the contract's user list and returns whether the write succeeded.
        /// </summary>
        void ModifySlaveAccessControlRule(AccessControlContract deContract, string methodName,
            Func<CAccSet_DBHandler, List<User>, bool> modifyDb)
        {
            ArgumentIsNotNull(deContract, nameof(deContract));

            // Throwing instead of returning makes the incoming push fail visibly while a full
            // download holds this module on this machine.
            if (CentralizedConfiguration.TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.ACCESS_CONTROL))
            {
                throw new InvalidOperationException("A full update is running");
            }

            // Validate receives the method name, the user count, the enabled check and the message
            // to log, and a false result ends the call with nothing written.
            if (!Validate(methodName, 
                deContract.UsersList.Count, 
                () => CHelper.GetMasterServer().ConfigurationSync.IsAccessControlEnabled, 
                "Access control is disabled...returning"))
            {
                return;
            }

            // The database work is wrapped as a Func, so ModifySlave decides whether and when it
            // runs. The last delegate always reports success.
            Func<bool> updateDatabase = () => 
                UpdateDatabase(methodName, 
                    (dbFactory) => dbFactory.GetAccessControlDB(),
                    handler => modifyDb(handler, deContract.UsersList),
                    handler => true);

            // ModifySlave also receives InitializeAccessControlRuleDownload, the full-download
            // routine, alongside the incremental update.
            ModifySlave(deContract, methodName, Module.ACCESS_CONTROL, updateDatabase,
                InitializeAccessControlRuleDownload);
        }

        /// <summary>
        /// Slave add writes through AddOrUpdateRule.
        /// </summary>
        public void AddToSlaveAccessControlRule(AccessControlContract deContract)
        {
            ModifySlaveAccessControlRule(deContract, nameof(AddToSlaveAccessControlRule), 
                (handler, list) => handler.AddOrUpdateRule(list));
        }

        /// <summary>
        /// Same flow as AddToMasterAccessControlRule. The local write is also AddOrUpdateRule, so
        /// the local effect matches an add, and only the queued action differs (UPDATE).
        /// </summary>
        public void UpdateToMasterAccessControlRule(AccessControlContract deContract)
        {
            if (deContract == null)
            {
                throw new ArgumentNullException(nameof(deContract));
            }

            // UsersList must be non-null, because its Count is read here.
            _log.Info(
                ">> UpdateToMasterAccessControlRule(User count [{0}])",
                deContract.UsersList.Count);
            if (!CHelper.GetMasterServer().ConfigurationSync.IsAccessControlEnabled)
            {
                _log.Info("Access control is disabled...returning");
                _log.Info("<< UpdateToMasterAccessControlRule()");
                return;
            }

            string requestServerName = deContract.SenderMachineName.ToLowerInvariant();
            string localServerName = Environment.MachineName.ToLowerInvariant();
            deContract.OldUpdateDate = CHelper.GetCurrentTimeStamp(Module.ACCESS_CONTROL);

            #region Update Master
            // Skipped when this machine is the sender, as in the add path.
            if (!CHelper.IsServerNameEqualToMachineName(requestServerName, localServerName))
            {
                using (var accessControlDbHandler = new CDBFactory().GetAccessControlDB())
                {
                    if (!accessControlDbHandler.AddOrUpdateRule(deContract.UsersList))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                }

                var tsResult = CHelper.GetTimeStampState(Module.ACCESS_CONTROL, deContract.NewUpdateDate);
                if (tsResult == TimeStampState.VALID)
                {
                    _log.Info("Updating local timestamp...");
                    if (CHelper.UpdateLocalTimestamp(Module.ACCESS_CONTROL, deContract.NewUpdateDate))
                        _log.Info("Updating local timestamp...SUCCESS");
                    else
                        _log.Error("Updating local timestamp...FAILED");
                }
                _log.Info("Successfully added to local db");
            }
            #endregion

            #region Update slaves

            foreach (var node in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (!CHelper.IsServerNameEqualToMachineName(node.Server, localServerName)
                    && !CHelper.IsServerNameEqualToMachineName(node.Server, requestServerName))
                {
                    _log.Info("Scheduling tx for [{0}]", node.Server);

                    // Slaves receive this change as an UPDATE action, carrying the old and new
                    // dates.
                    CMultiNodeHandler.AddEntry(deContract.UsersList, Module.ACCESS_CONTROL,
                        MultiNodeAction.UPDATE, node.Server, deContract.NewUpdateDate,
                        deContract.OldUpdateDate);
                }
            }

            #endregion

            _log.Info("<< UpdateToMasterAccessControlRule()");
        }

        /// <summary>
        /// Slave update writes through AddOrUpdateRule, the same call as slave add.
        /// </summary>
        public void UpdateToSlaveAccessControlRule(AccessControlContract deContract)
        {
            ModifySlaveAccessControlRule(deContract, nameof(UpdateToSlaveAccessControlRule), 
                (handler, list) => handler.AddOrUpdateRule(list));
        }

        /// <summary>
        /// Master-side delete. It removes the listed users with DeleteRule and queues a REMOVE for
        /// the other nodes, following the same sender and timestamp rules as the add path.
        /// </summary>
        public void DeleteFromMasterAccessControlRule(AccessControlContract deContract)
        {
            if (deContract == null)
            {
                throw new ArgumentNullException(nameof(deContract));
            }

            _log.Info(
                ">> DeleteFromMasterAccessControlRule(User count [{0}])",
                deContract.UsersList.Count);
            if (!CHelper.GetMasterServer().ConfigurationSync.IsAccessControlEnabled)
            {
                _log.Info("Access control is disabled...returning");
                _log.Info("<< DeleteFromMasterAccessControlRule()");
                return;
            }

            string requestServerName = deContract.SenderMachineName.ToLowerInvariant();
            string localServerName = Environment.MachineName.ToLowerInvariant();
            deContract.OldUpdateDate = CHelper.GetCurrentTimeStamp(Module.ACCESS_CONTROL);

            #region Update Master
            if (!CHelper.IsServerNameEqualToMachineName(requestServerName, localServerName))
            {
                using (var accessControlDbHandler = new CDBFactory().GetAccessControlDB())
                {
                    // A failed delete returns before any REMOVE entries are queued.
                    if (!accessControlDbHandler.DeleteRule(deContract.UsersList))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                    _log.Info("Successfully deleted from local db");
                }

                // The timestamp is advanced only for a VALID incoming date, as in the add path.
                var tsResult = CHelper.GetTimeStampState(Module.ACCESS_CONTROL, deContract.NewUpdateDate);
                if (tsResult == TimeStampState.VALID)
                {
                    _log.Info("Updating local timestamp...");
                    if (CHelper.UpdateLocalTimestamp(Module.ACCESS_CONTROL, deContract.NewUpdateDate))
                        _log.Info("Updating local timestamp...SUCCESS");
                    else
                        _log.Error("Updating local timestamp...FAILED");
                }
            }
            #endregion

            #region Update slaves

            // Excludes this machine and the sender, as in the add path.
            foreach (var node in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (!CHelper.IsServerNameEqualToMachineName(node.Server, localServerName)
                    && !CHelper.IsServerNameEqualToMachineName(node.Server, requestServerName))
                {
                    _log.Info("Scheduling tx for [{0}]", node.Server);

                    CMultiNodeHandler.AddEntry(deContract.UsersList, Module.ACCESS_CONTROL,
                        MultiNodeAction.REMOVE, node.Server, deContract.NewUpdateDate,
                        deContract.OldUpdateDate);
                }
            }

            #endregion

            _log.Info("<< DeleteFromMasterAccessControlRule()");
        }

        /// <summary>
        /// Slave delete passes DeleteRule as the database operation.
        /// </summary>
        public void DeleteFromSlaveAccessControlRule(AccessControlContract deContract)
        {
            ModifySlaveAccessControlRule(deContract, nameof(DeleteFromSlaveAccessControlRule), 
                (handler, list) => handler.DeleteRule(list));
        }

        /// <summary>
        /// Full download: fetches the master's entire rule list over WCF, writes it locally and
        /// adopts the master's timestamp without checking its state.
        /// </summary>
        public void InitializeAccessControlRuleDownload()
        {
            _log.Info(">> InitializeAccessControlRuleDownload()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsAccessControlEnabled)
            {
                _log.Info("Access Control is disabled...returning");
                _log.Info("<< InitializeAccessControlRuleDownload()");
                return;
            }

            // A false result means a full update is already marked for this module. The method
            // still continues while FirstTimeSyncReady is false, so an initial sync is not
            // blocked.
            if (!CentralizedConfiguration.TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.ACCESS_CONTROL))
            {
                if (CentralizedConfiguration.TrxMonitor.FirstTimeSyncReady)
                {
                    _log.Info("Another full update is running...returning");
                    _log.Info("<< InitializeAccessControlRuleDownload()");
                    return;
                }
            }

            // The finally clause calls EndUpdateSlave on every path past this point, including
            // early returns, exceptions, and runs that continued after BeginUpdateSlave returned
            // false.
            try
            {

            var masterServer = CHelper.GetMasterServer();
            var masterServerAddress = masterServer.MultiNodeSetup.MasterServer;
            var ns = masterServer.MultiNodeSetup;

            _log.Info("Connecting to master server...");
            // The channel factory targets the master's address and RemotePort from the multi-node
            // setup.
            var cf = CHelper.BuildChannelFactory(masterServerAddress, Convert.ToInt32(ns.RemotePort));
            using (WcfClientChannel<ISynchronizedConfiguration> wc = cf.GetClientChannel())
            {
                var p = wc.Channel;
                DateTime newDate = default(DateTime);
               
                _log.Info("Retrieving access control rules...");
                var accessControlDbHandler =
                    new CDBFactory().GetAccessControlDB();
                // Remote call to the master's GetAccessControlRulesFromMaster, which returns all
                // rules plus the master's timestamp.
                var contract = p.GetAccessControlRulesFromMaster();
                // On a failed write the local timestamp is left untouched, so the slave keeps its
                // previous date.
                if (!accessControlDbHandler.AddOrUpdateRule(contract.UsersList))
                {
                    _log.Error("Access control engine...FAILED");
                    _log.Info("<< InitializeAccessControlRuleDownload()");
                    return;
                }
                // The master's date is adopted as-is. Unlike the incremental paths, no
                // GetTimeStampState check is made here.
                newDate = contract.NewUpdateDate;
                _log.Info("Access control engine...SUCCESS");

                _log.Info("Updating local timestamp...");
                if (CHelper.UpdateLocalTimestamp(Module.ACCESS_CONTROL, newDate))
                    _log.Info("Updating local timestamp...SUCCESS");
                else
                    _log.Error("Updating local timestamp...FAILED");
                _log.Info("<< InitializeAccessControlRuleDownload()");
            }
            }
            finally
            {
                CentralizedConfiguration.TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.ACCESS_CONTROL);
            }
        }

        /// <summary>
        /// Pushes this node's whole rule list to the master, which stores it and queues it for
        /// every node other than itself and the sender.
        /// </summary>
        public void SendAccessControlRuleToMaster()
        {
            _log.Info(">> SendAccessControlRuleToMaster()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsAccessControlEnabled)
            {
                _log.Info("Access control is disabled...returning");
                _log.Info("<< SendAccessControlRuleToMaster()");
                return;
            }

            if (!CentralizedConfiguration.TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.ACCESS_CONTROL))
            {
                if (CentralizedConfiguration.TrxMonitor.FirstTimeSyncReady)
                {
                    _log.Info("Another full update is running...returning");
                    _log.Info("<< SendAccessControlRuleToMaster()");
                    return;
                }
            }

            try
            {
            var masterServer = CHelper.GetMasterServer();
            var masterServerAddress = masterServer.MultiNodeSetup.MasterServer;
            var ns = masterServer.MultiNodeSetup;

            _log.Info("Connecting to master server...");
            var cf = CHelper.BuildChannelFactory(masterServerAddress, Convert.ToInt32(ns.RemotePort));
            using (WcfClientChannel<ISynchronizedConfiguration> wc = cf.GetClientChannel())
            {
                var p = wc.Channel;

                using (var accessControlDbHandler =
                    new CDBFactory().GetAccessControlDB())
                {
                    // Errors from reading rules or from the remote call are logged and swallowed.
                    // Failures while building or opening the channel fall outside this try and
                    // propagate after the finally clause runs.
                    try
                    {
                        var contract = new AccessControlContract();
                        contract.UsersList = accessControlDbHandler.GetAccessControlRules();
                        // This node's current timestamp becomes NewUpdateDate. The master adopts
                        // it only when GetTimeStampState reports it VALID.
                        contract.NewUpdateDate = CHelper.GetCurrentTimeStamp(Module.ACCESS_CONTROL);
                        p.AddToMasterAccessControlRule(contract);

                    }
                    catch (Exception ex)
                    {
                        _log.Error("Error while sending access control to master. Error Message: {0}", ex.Message);
                        _log.Error("Full Error Details: {0}", ex.ToString());
                    }
                }
                _log.Info("<< SendAccessControlRuleToMaster()");
            }
            }
            finally
            {
                // Releases the update mark taken by BeginUpdateSlave, on every path.
                CentralizedConfiguration.TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.ACCESS_CONTROL);
            }
        }
    }
}
