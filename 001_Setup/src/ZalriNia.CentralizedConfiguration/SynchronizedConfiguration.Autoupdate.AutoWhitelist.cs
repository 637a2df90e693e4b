/*
 * Keeps the Autoupdate rules and the auto whitelist in step across the nodes of a multi-node
 * setup. The master side answers size and page requests and takes changes. It applies a change
 * locally unless this machine sent it, then queues it through CMultiNodeHandler for every other
 * host. The slave side applies pushed changes, using OldUpdateDate to tell whether it was at the
 * master's previous state. InitializeAutoupdateDownload and SendAutoupdateToMaster move the whole
 * rule set, one rule per call, under TrxMonitor's per-machine, per-module update guard. Every
 * entry point first checks the master's ConfigurationSync switch for its module.
 */
namespace ZalriNia.CentralizedConfiguration
{
    using System;
    using System.Data;
    using System.Threading;
    using System.ServiceModel;

    using MEC.Configuration.Base;
    using ZalriNia.Logger;
    using ZalriNia.ControlLists;
    using ZalriNia.ControlLists.AWL;
    using ZalriNia.Utilities.WCF;

    using System.Collections.Generic;
    using System.Linq;

public partial class SynchronizedConfiguration : ISynchronizedConfiguration
{
    /// <summary>
    /// Gives the slave the loop bound for a full download. It returns 0 when general settings sync
    /// is off or the database fails to initialize, and the slave's download loop then fetches
    /// nothing.
    /// </summary>
    public int GetAutoupdateSizeFromMaster()
    {
        _log.Info(">> GetAutoupdateSizeFromMaster()");

        if (!CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled)
        {
            _log.Info("General Settings is disabled...returning");
            _log.Info("<< GetAutoupdateSizeFromMaster()");
            return 0;
        }

        int autoupdateSize = 0;

        using (var autoupdateDB = new CDBFactory(SetupType.Server).GetAutoupdateDB())
        {
            if (autoupdateDB.Init(CHelper.GetAvapicfgDBPath()))
                autoupdateSize = autoupdateDB.GetNumberOfAutoupdateRules();
        }

        _log.Info("Autoupdate Size [{0}]", autoupdateSize);
        _log.Info("<< GetAutoupdateSizeFromMaster()");

        return autoupdateSize;
    }

    public AutoupdateContract GetAutoupdateFromMaster(ChunkSize cs)
    {
        _log.Info(">> GetAutoupdateFromMaster");
        _log.Info("Requesting Page [{0}]", cs.PageNumber);
        _log.Info("Page Size [{0}]", cs.PageSize);
        // NewUpdateDate is this server's timestamp taken before the page is read. The slave stores
        // the value from the last page as its own timestamp.
        var autoupdateContract = new AutoupdateContract
                               {
                                   NewUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.Autoupdate)
                               };

        using (var autoupdateDB = new CDBFactory(SetupType.Server).GetAutoupdateDB())
        {
            autoupdateDB.Init(CHelper.GetAvapicfgDBPath());
            autoupdateContract.Autoupdate = autoupdateDB.GetAutoupdateRule(cs.PageNumber, cs.PageSize);
        }

        _log.Info("<< GetAutoupdateFromMaster");

        return autoupdateContract;
    }

    /// <summary>
    /// Master side of a single rule change. OldUpdateDate is set to the master's timestamp before
    /// anything is applied, so every queued entry carries a new/old pair that lets each slave check
    /// it was at the master's previous state.
    /// </summary>
    public void UpdateToMasterAutoupdateRule(AutoupdateContract stContract)
    {
        _log.Info(">> UpdateToMasterAutoupdateRule(Rule Name [{0}])", stContract.Autoupdate.ID.ToString());

        if (!CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled)
        {
            _log.Info("General settings is disabled...returning");
            _log.Info("<< UpdateToMasterAutoupdateRule()");
            return;
        }

        string senderMachineName = stContract.SenderMachineName.ToLowerInvariant();
        string machineName = Environment.MachineName.ToLowerInvariant();

        stContract.OldUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.Autoupdate);

        // When this server is already newer than the change, it returns before the fan-out loop,
        // so nothing is queued for the other hosts.
        if (ControlLists.CHelper.GetTimeStampState(Module.Autoupdate, stContract.NewUpdateDate) == TimeStampState.Newer)
        {
            _log.Info("This server has a newer version of the module Autoupdate skipping update.");
            _log.Info("<< UpdateToMasterAutoupdateRule()");
            stContract.OldUpdateDate = stContract.NewUpdateDate;
            return;
        }
       
        // Both names are lowercased above. If this machine sent the change, its database already
        // holds it, so only the fan-out below runs.
        if (!CHelper.IsServerNameEqualToMachineName(senderMachineName, machineName))
        {
            using (var autoupdateDB = new CDBFactory(SetupType.Server).GetAutoupdateDB())
            {
                // Both failure returns leave before the fan-out, so other hosts are not told about
                // a change the master failed to store.
                if (!autoupdateDB.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    return;
                }

                if (!autoupdateDB.UpdateRule(stContract.Autoupdate))
                {
                    _log.Error("Failed to update database with new list...returning");
                    return;
                }
            }

            // apply changes to core engine configuration
            CsForceRefresh();

            // Newer has already returned above. The local timestamp moves only on Different; on
            // Same it stays.
            TimeStampState tsState = ControlLists.CHelper.GetTimeStampState(Module.Autoupdate, stContract.NewUpdateDate);

            if (tsState == TimeStampState.Different)
            {
                _log.Info("Updating local timestamp...");
                if (ControlLists.CHelper.UpdateLocalTimestamp(Module.Autoupdate, stContract.NewUpdateDate))
                    _log.Info("Updating local timestamp...SUCCESS");
                else
                    _log.Error("Updating local timestamp...FAILED");
            }
            _log.Info("Successfully added to local db");
        }

        // Every host in the setup gets a queued entry except this machine and the sender. Example:
        // with hosts A, B and C where A is the master and B sent the change, only C gets an entry.
        foreach (var hostName in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
        {
            if (CHelper.IsServerNameEqualToMachineName(hostName.Server, machineName) || 
                CHelper.IsServerNameEqualToMachineName(hostName.Server, senderMachineName))
            {
                continue;
            }
            else
            {
                _log.Info("Scheduling tx for [{0}]", hostName.Server);
                CMultiNodeHandler.AddEntry(stContract.Autoupdate, Module.Autoupdate, MultiNodeAction.Update,
                                        hostName.Server, stContract.NewUpdateDate, stContract.OldUpdateDate);
            }
        }

        _log.Info("<< UpdateToMasterAutoupdateRule()");
    }

    public void UpdateToSlaveAutoupdateRule(AutoupdateContract stContract)
    {
        // Throws before any check while a full download for this module runs here, so a pushed
        // change is refused rather than mixed into it.
        if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.Autoupdate))
            throw new Exception("A full update is running");

        _log.Info(">> UpdateToSlaveAutoupdateRule(Rule Name [{0}])", stContract.Autoupdate.ID.ToString());

        if (!CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled)
        {
            _log.Info("General Settings is disabled...returning");
            _log.Info("<< UpdateToSlaveAutoupdateRule()");
            return;
        }

        // Measured against the old date before the database is touched, so the change itself
        // cannot affect the result.
        TimeStampState localTimeStampToOldTsStatusCode = ControlLists.CHelper.GetTimeStampState(Module.Autoupdate, stContract.OldUpdateDate);

        if (ControlLists.CHelper.GetTimeStampState(Module.Autoupdate, stContract.NewUpdateDate) == TimeStampState.Newer)
        {
            _log.Info("This server has a newer version of the module Autoupdate, skipping update.");
            _log.Info("<< UpdateToSlaveAutoupdateRule()");
            stContract.OldUpdateDate = stContract.NewUpdateDate;
            return;
        }

        // Different means this slave was not at the master's previous state, so applying a single
        // change could leave it inconsistent. A full download starts on its own thread and this
        // call returns at once.
        if (localTimeStampToOldTsStatusCode == TimeStampState.Different)
        {
            _log.Warn("Local timestamp is smaller then the old timestamp...forcing a full download.");
            _log.Info("<< UpdateToSlaveAutoupdateRule()");
            var trd = new Thread(() => LogDownloadFailure(InitializeAutoupdateDownload));
            trd.Start();
            return;

        }

        _log.Info("Updating local database...");
        using (var autoupdateDB = new CDBFactory(SetupType.Server).GetAutoupdateDB())
        {
            if (!autoupdateDB.Init(CHelper.GetAvapicfgDBPath()))
            {
                _log.Error("Failed to initialize database...returning");
                _log.Info("<< UpdateToSlaveAutoupdateRule()");
                return;
            }

            if (!autoupdateDB.UpdateRule(stContract.Autoupdate))
            {
                _log.Error("Failed to update database with new list...returning");
                _log.Info("<< UpdateToSlaveAutoupdateRule()");
                return;
            }
        }

        // apply changes to core engine configuration
        CsForceRefresh();

        _log.Info("Updating local database...SUCCESS");

        // The timestamp advances only when the slave matched the master's old state. Example:
        // local T1, old T1, new T2 gives Same, and local becomes T2.
        if (localTimeStampToOldTsStatusCode == TimeStampState.Same)
        {
            _log.Info("Updating local timestamp...");
            if (ControlLists.CHelper.UpdateLocalTimestamp(Module.Autoupdate, stContract.NewUpdateDate))
                _log.Info("Updating local timestamp...SUCCESS");
            else
                _log.Error("Updating local timestamp...FAILED");
        }

        _log.Info("<< UpdateToSlaveAutoupdateRule()");
    }

    /// <summary>
    /// Full pull of every Autoupdate rule from the master, one rule per call, followed by one
    /// engine refresh and a timestamp update.
    /// </summary>
    public void InitializeAutoupdateDownload()
    {
        _log.Info(">> InitializeAutoupdateDownload()");
        if (!CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled)
        {
            _log.Info("General settings is disabled...returning");
            _log.Info("<< InitializeAutoupdateDownload()");
            return;
        }

        // Leaves only when another update holds the guard and the first-time sync is ready. Before
        // that sync is ready it proceeds even without the guard.
        if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.Autoupdate) && TrxMonitor.FirstTimeSyncReady)
        {
            _log.Info("Another full update is running...returning");
            _log.Info("<< InitializeAutoupdateDownload()");
            return;
        }

        // From here on, EndUpdateSlave runs on every exit, including a failed connection or a
        // thrown service call.
        try
        {
        CentralizationObj masterServer = CHelper.GetMasterServer();

        _log.Info("Connecting to master server...");
        var channelFactory = CHelper.BuildChannelFactory(masterServer.MultiNodeSetup.MasterServer,
                                                              Convert.ToInt32(masterServer.MultiNodeSetup.RemotePort));
        using (var proxy = channelFactory.GetClientChannel())
        {
            ISynchronizedConfiguration synchronized = proxy.Channel;

            int autoupdateSize = synchronized.GetAutoupdateSizeFromMaster();
            DateTime latestTimeTemp = new DateTime();

            // Pages are 1-based and hold one rule each.
            var chunkSize = new ChunkSize { PageNumber = 1, PageSize = 1 };
            _log.Info("Retrieving autoupdate form master...");
            using (var autoupdateDB = new CDBFactory(SetupType.Server).GetAutoupdateDB())
            {
                autoupdateDB.Init(CHelper.GetAvapicfgDBPath());

                // Example: with 3 rules, pages 1, 2 and 3 are fetched (0, 1 and 2 are below 3),
                // and page 4 stops the loop. With 0 rules no page is fetched.
                while ((chunkSize.PageNumber - 1) * chunkSize.PageSize < autoupdateSize)
                {
                    AutoupdateContract stContract = synchronized.GetAutoupdateFromMaster(chunkSize);

                    autoupdateDB.UpdateWholeRule(stContract.Autoupdate);
                    // Keeps the master timestamp from the last page. With no pages it stays the
                    // default DateTime, and that value is then written as the local timestamp.
                    latestTimeTemp = stContract.NewUpdateDate;
                    chunkSize.PageNumber++;
                }
            }

            // apply changes to core engine configuration
            CsForceRefresh();

            _log.Info("Retrieving autoupdate settings...SUCCESS");

            _log.Info("Updating local timestamp...");
            if (ControlLists.CHelper.UpdateLocalTimestamp(Module.Autoupdate, latestTimeTemp))
                _log.Info("Updating local timestamp...SUCCESS");
            else
                _log.Error("Updating local timestamp...FAILED");

            _log.Info("<< InitializeAutoupdateDownload()");
        }
        }
        finally
        {
        TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.Autoupdate);  
        }


    }

    /// <summary>
    /// Pushes every local rule to the master. Each call makes the master apply the rule and queue
    /// it for the other hosts.
    /// </summary>
    public void SendAutoupdateToMaster()
    {
        _log.Info(">> SendAutoupdateToMaster()");

        if (!CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled)
        {
            _log.Info("General settings is disabled...returning");
            _log.Info("<< SendAutoupdateToMaster()");
            return;
        }

        if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.Autoupdate) && TrxMonitor.FirstTimeSyncReady)
        {
            _log.Info("Another full update is running...returning");
            _log.Info("<< SendAutoupdateToMaster()");
            return;
        }

        try
        {
        CentralizationObj masterServer = CHelper.GetMasterServer();

        _log.Info("Connecting to master server...");
        var channelFactory = CHelper.BuildChannelFactory(masterServer.MultiNodeSetup.MasterServer,
                                                              Convert.ToInt32(masterServer.MultiNodeSetup.RemotePort));
        using (var proxy = channelFactory.GetClientChannel())
        {
            ISynchronizedConfiguration synchronized = proxy.Channel;

            using (var autoupdateDB = new CDBFactory(SetupType.Server).GetAutoupdateDB())
            {
                // Any failure in the loop is logged and swallowed, and rules already sent stay
                // applied on the master. The outer finally still releases the guard.
                try
                {
                    autoupdateDB.Init(CHelper.GetAvapicfgDBPath());

                    var autoupdateSize = autoupdateDB.GetNumberOfAutoupdateRules();
                    _log.Info("Autoupdate settings Size: [{0}]", autoupdateSize);
                    int i = 0;

                    // The post-increment runs i from 1 to the rule count inside the loop. Example:
                    // with 2 rules, pages 1 and 2 are sent.
                    while (i++ < autoupdateSize)
                    {
                        // Each rule is sent with this node's current timestamp as its new date.
                        var contract = new AutoupdateContract
                                                      {
                                                          Autoupdate = autoupdateDB.GetAutoupdateRule(i, 1),
                                                          NewUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.Autoupdate)
                                                      };

                        synchronized.UpdateToMasterAutoupdateRule(contract);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Error while sending general settings to master. Error Message: {0}", ex.Message);
                    _log.Error("Full Error Details: {0}", ex.ToString());
                }
            }

            _log.Info("<< SendAutoupdateToMaster()");
        }
        }
        finally
        {
            TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.Autoupdate);
        }

    }

    /// <summary>
    /// Shared master path for adding, deleting and updating auto whitelist entries. The delegate
    /// chooses the database operation. AllAutoWhitelist must be non-null even for Update, because
    /// its Count is logged. Unlike the Autoupdate master path, it does not check for a newer local
    /// timestamp.
    /// </summary>
    private static void ModifyMasterAutoWhitelist(AWContract awlContract, string methodName, 
        MultiNodeAction multiNodeAction,
        Func<CAWL_DBHandler, AWContract, bool> modifyDb, string dbPath)
    {
        ArgumentIsNotNull(awlContract, "awlContract");

        _log.Info(string.Format(">> {0}(List size [{1}])", methodName, awlContract.AllAutoWhitelist.Count));

        if (!CHelper.GetMasterServer().ConfigurationSync.IsAutoWhitelistEnabled)
        {
            _log.Info(" Whitelist is disabled...returning");
            _log.Info(string.Format("<< {0}()", methodName));
            return;
        }
        string senderMachineName = awlContract.SenderMachineName.ToLowerInvariant();
        string machineName = Environment.MachineName.ToLowerInvariant();

        // The current timestamp becomes the old date of every entry queued below, just as in the
        // Autoupdate master path.
        awlContract.OldUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.AutoWhitelist);

        // A change sent by this machine is not applied again. It goes straight to the fan-out.
        if (!CHelper.IsServerNameEqualToMachineName(senderMachineName, machineName))
        {
            using (var acDB = new CDBFactory(SetupType.Server).GetAutoWhitelistDB())
            {
                if (!acDB.Init(dbPath))
                {
                    _log.Error("Failed to initialize database...returning");
                    return;
                }

                if (!modifyDb(acDB, awlContract))
                {
                    _log.Error(multiNodeAction == MultiNodeAction.Update ?
                        "Failed to update database..." +
                        "returning" : "Failed to update database with new list...returning");
                    return;
                }

                var message = multiNodeAction == MultiNodeAction.Add ? "Successfully added to local db"
                                  : "Successfully deleted from local db";

                _log.Info(message);
            }

            // Runs only after the local database change succeeded. It passes Different as the
            // state.
            LogUpdateTimeStamp(TimeStampState.Different, Module.AutoWhitelist, awlContract.NewUpdateDate);
        }

        // Queues the change for every host except this machine and the sender.
        foreach (var hostName in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
        {
            if (CHelper.IsServerNameEqualToMachineName(hostName.Server, machineName) || 
                CHelper.IsServerNameEqualToMachineName(hostName.Server, senderMachineName))
            {
                continue;
            }

            _log.Info("Scheduling tx for [{0}]", hostName.Server);
            CMultiNodeHandler.AddEntry(awlContract, Module.AutoWhitelist, multiNodeAction,
                                    hostName.Server, awlContract.NewUpdateDate, awlContract.OldUpdateDate);
        }

        _log.Info(string.Format("<< {0}()", methodName));
    }

    /// <summary>
    /// Slave side of an add or delete, chosen by isAdd. Unlike the Autoupdate slave path, a
    /// mismatched old timestamp does not start a full download here.
    /// </summary>
    private static void AddOrDeleteSlaveAutoWhitelist(AWContract awlContract, string methodName, bool isAdd)
    {
        ArgumentIsNotNull(awlContract, "awlContract");

        // While a full update for the auto whitelist runs here, a pushed change is refused with
        // InvalidOperationException.
        if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.AutoWhitelist))
            throw new InvalidOperationException("A full update is running");

        _log.Info(string.Format(">> {0}(List size [{1}])", methodName, awlContract.AllAutoWhitelist.Count));

        if (!CHelper.GetMasterServer().ConfigurationSync.IsAutoWhitelistEnabled)
        {
            _log.Info(" Whitelist is disabled...returning");
            _log.Info(string.Format("<< {0}()", methodName));
            return;
        }
        // Read before the database changes, so the change itself cannot affect it.
        TimeStampState localTsToOldTsStatusCode =
            ControlLists.CHelper.GetTimeStampState(Module.AutoWhitelist, awlContract.OldUpdateDate);

        _log.Info("Updating local database...");
        using (var acDB = new CDBFactory(SetupType.Server).GetAutoWhitelistDB())
        {
            if (!acDB.Init(CHelper.GetControlListDBPath()))
            {
                _log.Error("Failed to initialize database...returning");
                _log.Info(string.Format("<< {0}()", methodName));
                return;
            }

            // Short-circuiting runs only AddOrUpdate when isAdd is true, and only Delete
            // otherwise.
            if ((isAdd && !acDB.AddOrUpdate(awlContract.AllAutoWhitelist)) ||
                (!isAdd && !acDB.Delete(awlContract.AllAutoWhitelist)))
            {
                _log.Error("Failed to update database with new list...returning");
                _log.Info(string.Format("<< {0}()", methodName));
                return;
            }
        }

        _log.Info("Updating local database...SUCCESS");

        LogUpdateTimeStamp(localTsToOldTsStatusCode, TimeStampState.Same, Module.AutoWhitelist, awlContract.NewUpdateDate);
        _log.Info(string.Format("<< {0}()", methodName));
    }

    /// <summary>
    /// Returns 0 when auto whitelist sync is off or the database fails to initialize.
    /// </summary>
    public int GetAutoWhitelistSizeFromMaster()
    {
        _log.Info(">> GetAutoWhitelistSizeFromMaster()");

        if (!CHelper.GetMasterServer().ConfigurationSync.IsAutoWhitelistEnabled)
        {
            _log.Info(" Whitelist is disabled...returning");
            _log.Info("<< GetAutoWhitelistSizeFromMaster()");
            return 0;
        }

        int whitelistSize = 0;

        using (var acDB = new CDBFactory(SetupType.Server).GetAutoWhitelistDB())
        {
            if (acDB.Init(CHelper.GetControlListDBPath()))
                whitelistSize = acDB.GetAutoWhitelistTotal();
        }

        _log.Info("Auto Whitelist Size [{0}]", whitelistSize);
        _log.Info("<< GetAutoWhitelistSizeFromMaster()");

        return whitelistSize;
    }

    /// <summary>
    /// Each page also carries the whitelist's enabled flag, auto-populated flag and maximum entry
    /// count. NewUpdateDate is taken before the page is read.
    /// </summary>
    public AWContract GetAutoWhitelistFromMaster(ChunkSize chunkSize)
    {
        ArgumentIsNotNull(chunkSize, "chunkSize");
        _log.Info(">> GetWhitelistInChunks");
        _log.Info("Requesting Page [{0}]", chunkSize.PageNumber);
        _log.Info("Page Size [{0}]", chunkSize.PageSize);

        var awlContract = new AWContract
        {
            NewUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.AutoWhitelist)
        };

        using (var acDB = new CDBFactory(SetupType.Server).GetAutoWhitelistDB())
        {
            acDB.Init(CHelper.GetControlListDBPath());
            awlContract.AllAutoWhitelist = acDB.GetAutoWhitelist(chunkSize.PageNumber, chunkSize.PageSize);
            awlContract.IsAutoWhitelistEnabled = acDB.GetIsAutoWhitelistEnabled();
            awlContract.IsAutoWhitelistAutoPopulated = acDB.GetIsAutoWhitelistAutoPopulated();
            awlContract.MaxNumberOfEntries = acDB.GetMaxEntries();
        }

        _log.Info("<< GetWhitelistInChunks");

        return awlContract;
    }

    public void AddToMasterAutoWhitelist(AWContract awlContract)
    {
        // An add uses AddOrUpdate, so entries that already exist are updated rather than rejected.
        ModifyMasterAutoWhitelist(awlContract, "AddToMasterAutoWhitelist", 
            MultiNodeAction.Add,
            (handler, contract) => handler.AddOrUpdate(contract.AllAutoWhitelist),
            CHelper.GetControlListDBPath());
    }

    public void AddToSlaveAutoWhitelist(AWContract awlContract)
    {
        AddOrDeleteSlaveAutoWhitelist(awlContract, "AddToSlaveAutoWhitelist", true);
    }

    public void DeleteFromMasterAutoWhitelist(AWContract awlContract)
    {
        ModifyMasterAutoWhitelist(awlContract, "DeleteFromMasterAutoWhitelist", MultiNodeAction.Delete, 
            (handler, contract) => handler.Delete(contract.AllAutoWhitelist), CHelper.GetControlListDBPath());
    }

    public void DeleteFromSlaveAutoWhitelist(AWContract awlContract)
    {
        AddOrDeleteSlaveAutoWhitelist(awlContract, "DeleteFromSlaveAutoWhitelist", false);
    }

    public void UpdateToMasterAutoWhitelist(AWContract awlContract)
    {
        // An update writes only the three whitelist settings from the contract and ignores its
        // entry list.
        ModifyMasterAutoWhitelist(awlContract, "UpdateToMasterAutoWhitelist", MultiNodeAction.Update,
            (handler, contract) => handler.Update(contract.IsAutoWhitelistEnabled, contract.IsAutoWhitelistAutoPopulated, contract.MaxNumberOfEntries), CHelper.GetControlListDBPath());
    }
}
}
