/*
 * Keeps advanced filtering rules and rule users in step across a multi-node setup, and pulls
 * antivirus and advanced filtering data down from the master server. The master-side methods apply
 * a change to the local database when another machine sent it, then force a refresh. They then
 * queue the change through CMultiNodeHandler for each configured host that is neither this machine
 * nor the sender. The slave-side methods throw while a full advanced filtering update is running,
 * and otherwise apply the change locally without replicating it. The Initialize...Download methods
 * open a WCF channel to the master, copy its data into the local database, refresh, and record the
 * master's update date locally, with the work bracketed by TrxMonitor.BeginUpdateSlave and
 * EndUpdateSlave.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using ZalriNia.ControlLists;
using ZalriNia.ControlLists.AntiVirus.VirusScan;
using ZalriNia.ControlLists.AntiVirus.VirusScanList;
using ZalriNia.ControlLists.ContentFiltering.AdvancedFiltering;
using ZalriNia.Logger;
using MEC.Configuration.Base;
using MEC.Configuration.Base.AntiVirusRules;
using MEC.Configuration.Base.ContentFilteringRules;
using ZalriNia.Utilities.WCF;

namespace ZalriNia.CentralizedConfiguration { 
  public partial class SynchronizedConfiguration : ISynchronizedConfiguration
  {
    #region Advanced Filtering
    /// <summary>
    /// Deletes a rule on this node and fans the delete out to the other hosts. Before forwarding,
    /// OldUpdateDate is overwritten with this node's current Advanced Filtering timestamp, so the
    /// queued entries carry this node's previous date alongside the incoming NewUpdateDate.
    /// </summary>
    public void DeleteFromMasterAdvancedFilteringRule(ACFContract acfContract)
    {
      _log.Info(">> DeleteFromMasterAdvancedFilteringRule(Rule Name [{0}])",
        acfContract.AdvancedRule.DisplayName);

      // The flag is read from the master server's configuration. When it is off, nothing is stored
      // or replicated.
      if (!CHelper.GetMasterServer().ConfigurationSync.IsAdvancedFilteringEnabled)
      {
        _log.Info("Advanced Filtering is disabled...returning");
        _log.Info("<< DeleteFromMasterAdvancedFilteringRule()");
        return;
      }

      // Both names are lowercased so the comparisons below, and the host filter in the loop, work
      // on lowercase strings.
      string senderMachineName =
        acfContract.SenderMachineName.ToLowerInvariant();
      string machineName = Environment.MachineName.ToLowerInvariant();

      //set the old update date to be used when sending to other nodes
      acfContract.OldUpdateDate =
        ControlLists.CHelper.GetCurrentTimeStamp(Module.AdvancedFiltering);

      //No need to replicate
      if (!CHelper.IsServerNameEqualToMachineName(senderMachineName, machineName))
      {
        // The local delete runs only when the request came from another machine. When this machine
        // is the sender, the database is left alone and only replication runs. If Init or
        // DeleteRule fails, the method returns at once, so there is no refresh, no timestamp
        // change and no replication.
        using (CAdvFltr_DBHandler dbHandler =
          new CDBFactory(SetupType.Database).GetAdvancedFilteringDB())
        {
          if (!dbHandler.Init(CHelper.GetAvapicfgDBPath()))
          {
            _log.Error("Failed to initialize database...returning");
            return;
          }
          if (!dbHandler.DeleteRule(acfContract.AdvancedRule))
          {
            _log.Error("Failed to update database with new list...returning");
            return;
          }
          _log.Info("Successfully deleted from local db");
        }

        // The refresh runs after the using block has disposed the handler, so it follows the
        // committed delete.
        CsForceRefresh();

        // The local timestamp is advanced only when the contract's NewUpdateDate is classified as
        // Newer. For any other state the stored value is kept. A failed update is only logged, and
        // replication still follows.
        TimeStampState tss =
          ControlLists.CHelper.GetTimeStampState(
            Module.AdvancedFiltering, acfContract.NewUpdateDate);
        //Update local timestamp
        if (tss == TimeStampState.Newer)
        {
          _log.Info("Updating local timestamp...");
          if (ControlLists.CHelper.UpdateLocalTimestamp(Module.AdvancedFiltering, acfContract.NewUpdateDate))
          {
            _log.Info("Updating local timestamp...SUCCESS");
          }
          else
          {
            _log.Error("Updating local timestamp...FAILED");
          }
        }
      }

      //replicate to other servers if any
      foreach (CentralizationHost ch in
          CHelper.GetMasterServer().MultiNodeSetup.HostNames)
      {
        // Skips this machine and the original sender, so a change is never sent back to the node
        // it came from. Example: hosts A, B and C, this machine A, sender B, so only C gets an
        // entry. This loop runs even when the local delete was skipped.
        if (!CHelper.IsServerNameEqualToMachineName(ch.Server, machineName) &&
            !CHelper.IsServerNameEqualToMachineName(ch.Server, senderMachineName))
        {
          _log.Info("Scheduling tx for [{0}]", ch.Server);
          // Only an entry is queued for each host here. The delete is not sent to the remote host
          // within this call.
          CMultiNodeHandler.AddEntry(acfContract.AdvancedRule,
                                     Module.AdvancedFiltering,
                                     MultiNodeAction.DeleteFromMaster, ch.Server,
                                     acfContract.NewUpdateDate,
                                     acfContract.OldUpdateDate);
        }
      }

      _log.Info("<< DeleteFromMasterAdvancedFilteringRule()");
    }

    /// <summary>
    /// Delegates to ModifySlaveAdvancedFilteringRule, passing this method's name and a callback.
    /// The callback runs DeleteRule on the handler it is given and returns that bool, which reports
    /// whether the database change succeeded.
    /// </summary>
    public void DeleteFromSlaveAdvancedFilteringRule(ACFContract acfContract)
    {
      ModifySlaveAdvancedFilteringRule(acfContract,
                                      "DeleteFromSlaveAdvancedFilteringRule",
                                      delegate(CAdvFltr_DBHandler handler,
                                               AdvancedFiltering filtering)
                                      {
                                        return handler.DeleteRule(filtering);
                                      });
    }

    /// <summary>
    /// Adds a user to a rule and replicates it. The flow matches the rule delete, but there is no
    /// timestamp handling.
    /// </summary>
    public void AddToMasterAdvancedFilteringUser(ACFUserContract acfuContract)
    {
      _log.Info(">> AddToMasterAdvancedFilteringUser(Rule Name [{0}])",
        acfuContract.User.RuleDisplayName);

      if (!CHelper.GetMasterServer().ConfigurationSync.IsAdvancedFilteringEnabled)
      {
        _log.Info("Advanced Filtering is disabled...returning");
        _log.Info("<< AddToMasterAdvancedFilteringUser()");
        return;
      }

      //this is used to trigger a new user with useremail on remote server...check CAdvFltr_DBHandler implementation 
      //for addruleuser
      acfuContract.User.ID = 0;

      string senderMachineName =
        acfuContract.SenderMachineName.ToLowerInvariant();
      string machineName = Environment.MachineName.ToLowerInvariant();

      //No need to replicate - to the sender machine
      if (!CHelper.IsServerNameEqualToMachineName(senderMachineName, machineName))
      {
        // The user written here and the one queued for other hosts both carry ID 0 from the reset
        // above. As with the other master methods, an Init or AddRuleUser failure returns before
        // replication.
        using (CAdvFltr_DBHandler dbHandler =
          new CDBFactory(SetupType.Database).GetAdvancedFilteringDB())
        {
          if (!dbHandler.Init(CHelper.GetAvapicfgDBPath()))
          {
            _log.Error("Failed to initialize database...returning");
            return;
          }
          if (!dbHandler.AddRuleUser(acfuContract.User))
          {
            _log.Error("Failed to update database with new list...returning");
            return;
          }
          _log.Info("Successfully added to local db");
        }

        CsForceRefresh();
      }

      //replicate to other servers if any
      foreach (CentralizationHost ch in
          CHelper.GetMasterServer().MultiNodeSetup.HostNames)
      {
        if (!CHelper.IsServerNameEqualToMachineName(ch.Server, machineName) &&
            !CHelper.IsServerNameEqualToMachineName(ch.Server, senderMachineName))
        {
          _log.Info("Scheduling tx for [{0}]", ch.Server);
          // Users are queued under Module.AdvancedFilteringUser, not Module.AdvancedFiltering.
          // Both dates are separate reads of DateTime.UtcNow at queue time.
          CMultiNodeHandler.AddEntry(acfuContract.User,
                                     Module.AdvancedFilteringUser,
                                     MultiNodeAction.AddToMaster, ch.Server,
                                     DateTime.UtcNow,
                                     DateTime.UtcNow);//not needed
        }
      }

      _log.Info("<< AddToMasterAdvancedFilteringUser()");
    }

    /// <summary>
    /// Applies a replicated user addition on this node. Unlike the master path, there is no sender
    /// check and no fan-out.
    /// </summary>
    public void AddToSlaveAdvancedFilteringUser(ACFUserContract acfuContract)
    {
      // The check uses Module.AdvancedFiltering, so user changes are refused while a full rule
      // download holds that module. It runs before the enabled-flag check, so it throws even when
      // advanced filtering is disabled.
      if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName,
                                       Module.AdvancedFiltering))
      {
        throw new Exception("A full update is running");
      }

      _log.Info(">> AddToSlaveAdvancedFilteringUser(Rule Name [{0}])",
         acfuContract.User.RuleDisplayName);

      if (!CHelper.GetMasterServer().ConfigurationSync.IsAdvancedFilteringEnabled)
      {
        _log.Info("Advanced Filtering is disabled...returning");
        _log.Info("<< AddToSlaveAdvancedFilteringUser()");
        return;
      }

      //this is used to trigger a new user with useremail on remote server...check CAdvFltr_DBHandler implementation 
      //for addruleuser
      acfuContract.User.ID = 0;

      _log.Info("Updating local database...");
      // Only the local database changes here. A failed Init or AddRuleUser logs, returns and skips
      // the refresh.
      using (CAdvFltr_DBHandler dbHandler =
        new CDBFactory(SetupType.Database).GetAdvancedFilteringDB())
      {
        if (!dbHandler.Init(CHelper.GetAvapicfgDBPath()))
        {
          _log.Error("Failed to initialize database...returning");
          _log.Info("<< AddToSlaveAdvancedFilteringUser()");
          return;
        }
        if (!dbHandler.AddRuleUser(acfuContract.User))
        {
          _log.Error("Failed to update database with new list...returning");
          _log.Info("<< AddToSlaveAdvancedFilteringUser()");
          return;
        }
        _log.Info("Updating local database...SUCCESS");
      }

      CsForceRefresh();
      _log.Info("<< AddToSlaveAdvancedFilteringUser()");
    }

    ///
    /// <summary>
    ///     Deletes a user from some rule
    /// </summary>
    /// 
    public void DeleteFromMasterAdvancedFilteringUser(ACFUserContract acfuContract)
    {
      // Removes a user from a rule on this node when another machine sent the request, then queues
      // the delete for every host that is neither this machine nor the sender.
      _log.Info(">> DeleteFromMasterAdvancedFilteringUser(Rule Name [{0}])",
         acfuContract.User.RuleDisplayName);

      if (!CHelper.GetMasterServer().ConfigurationSync.IsAdvancedFilteringEnabled)
      {
        _log.Info("Advanced Filtering is disabled...returning");
        _log.Info("<< DeleteFromMasterAdvancedFilteringUser()");
        return;
      }

      string senderMachineName =
        acfuContract.SenderMachineName.ToLowerInvariant();
      string machineName = Environment.MachineName.ToLowerInvariant();

      //No need to replicate - to the sender machine
      if (!CHelper.IsServerNameEqualToMachineName(senderMachineName, machineName))
      {
        using (CAdvFltr_DBHandler dbHandler =
          new CDBFactory(SetupType.Database).GetAdvancedFilteringDB())
        {
          if (!dbHandler.Init(CHelper.GetAvapicfgDBPath()))
          {
            _log.Error("Failed to initialize database...returning");
            return;
          }
          // A failed DeleteRuleUser returns before the refresh and before any host is queued.
          if (!dbHandler.DeleteRuleUser(acfuContract.User))
          {
            _log.Error("Failed to update database with new list...returning");
            return;
          }
          _log.Info("Successfully added to local db");
        }

        CsForceRefresh();
      }

      //replicate to other servers if any
      foreach (CentralizationHost ch in
          CHelper.GetMasterServer().MultiNodeSetup.HostNames)
      {
        if (!CHelper.IsServerNameEqualToMachineName(ch.Server, machineName) &&
            !CHelper.IsServerNameEqualToMachineName(ch.Server, senderMachineName))
        {
          _log.Info("Scheduling tx for [{0}]", ch.Server);
          // The dates are two reads of DateTime.UtcNow at queue time, as in the add path.
          CMultiNodeHandler.AddEntry(acfuContract.User,
                                     Module.AdvancedFilteringUser,
                                     MultiNodeAction.DeleteFromMaster, ch.Server,
                                     DateTime.UtcNow,
                                     DateTime.UtcNow); //not needed
        }
      }

      _log.Info("<< DeleteFromMasterAdvancedFilteringUser()");
    }

    ///
    /// <summary>
    ///     Called when a user gets deleted from an advanced filtering rule
    /// </summary>
    /// 
    public void DeleteFromSlaveAdvancedFilteringUser(ACFUserContract acfuContract)
    {
      // Same full-update guard as the add path. It is keyed on Module.AdvancedFiltering and is
      // checked before the enabled flag.
      if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName,
                                       Module.AdvancedFiltering))
      {
        throw new Exception("A full update is running");
      }

      _log.Info(">> DeleteFromSlaveAdvancedFilteringUser(Rule Name [{0}])",
        acfuContract.User.RuleDisplayName);

      if (!CHelper.GetMasterServer().ConfigurationSync.IsAdvancedFilteringEnabled)
      {
        _log.Info("Advanced Filtering is disabled...returning");
        _log.Info("<< DeleteFromSlaveAdvancedFilteringUser()");
        return;
      }

      _log.Info("Updating local database...");
      using (CAdvFltr_DBHandler dbHandler =
        new CDBFactory(SetupType.Database).GetAdvancedFilteringDB())
      {
        if (!dbHandler.Init(CHelper.GetAvapicfgDBPath()))
        {
          _log.Error("Failed to initialize database...returning");
          _log.Info("<< DeleteFromSlaveAdvancedFilteringUser()");
          return;
        }
        // A failure here returns before CsForceRefresh, so the in-memory configuration is not
        // refreshed.
        if (!dbHandler.DeleteRuleUser(acfuContract.User))
        {
          _log.Error("Failed to update database with new list...returning");
          _log.Info("<< DeleteFromSlaveAdvancedFilteringUser()");
          return;
        }
        _log.Info("Updating local database...SUCCESS");
      }

      CsForceRefresh();
      _log.Info("<< DeleteFromSlaveAdvancedFilteringUser()");
    }

    /// <summary>
    /// Pulls every virus scan entry from the master into the local database and records the date
    /// the master sent.
    /// </summary>
    public void InitializeVirusScanDownload()
    {
      _log.Info(">> InitializeVirusScanDownload()");

      if (!CHelper.GetMasterServer().ConfigurationSync.IsAvConfigurationEnabled)
      {
        _log.Info("AV Configuration is disabled...returning");
        _log.Info("<< InitializeVirusScanDownload()");
        return;
      }

      // The download is skipped only when BeginUpdateSlave refuses and FirstTimeSyncReady is true.
      // Before first-time sync is ready, it goes ahead even if BeginUpdateSlave returned false.
      // This return sits outside the try, so EndUpdateSlave runs only for calls that get past this
      // check.
      if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.VirusScanGeneral) &&
        TrxMonitor.FirstTimeSyncReady)
      {
        _log.Info("Another full update is running...returning");
        _log.Info("<< InitializeVirusScanDownload()");
        return;
      }

      try
      {
      // The port comes from configuration through Convert.ToInt32, which throws on non-numeric
      // text. That exception, like any failure in the WCF calls, still passes through the finally
      // block.
      CentralizationObj c = CHelper.GetMasterServer();

      _log.Info("Connecting to master server...");

      ChannelFactory<ISynchronizedConfiguration> f =
        CHelper.BuildChannelFactory(c.MultiNodeSetup.MasterServer,
                                    Convert.ToInt32(c.MultiNodeSetup.RemotePort));

      // The proxy is disposed when this block ends, after the local timestamp has been written.
      using (WcfClientChannel<ISynchronizedConfiguration> proxy =
        f.GetClientChannel<ISynchronizedConfiguration>())
      {
        ISynchronizedConfiguration objSync = proxy.Channel;

        // If the master returns an empty list, dtNow stays at default(DateTime) and that value is
        // passed to UpdateLocalTimestamp. Otherwise it ends as the last contract's NewUpdateDate.
        // Example: dates d1, d2, d3 in list order, so d3 is stored.
        DateTime dtNow = default(DateTime);

        _log.Info("Retrieving virus scan list...");

        using (CVS_DBHandler vsHandler =
                 new CDBFactory(SetupType.Database).GetVirusScanDB())
        {
          // The loop continues whatever Init and UpdateRule return. Each received VirusScan is
          // written on its own.
          vsHandler.Init(CHelper.GetAvapicfgDBPath());
          List<VSContract> lst = objSync.GetAllVirusScanFromMaster();
          foreach (var vsContract in lst)
          {
            vsHandler.UpdateRule(vsContract.VirusScan);
            dtNow = vsContract.NewUpdateDate;
          }
        }
        CsForceRefresh();
        _log.Info("Retrieving virus scan...SUCCESS");

        _log.Info("Updating local timestamp...");

        if (ControlLists.CHelper.UpdateLocalTimestamp(
                Module.VirusScanGeneral, dtNow))
        {
          _log.Info("Updating local timestamp...SUCCESS");
        }
        else
        {
          _log.Error("Updating local timestamp...FAILED");
        }
        _log.Info("<< InitializeVirusScanDownload()");
      }

      }
      finally
      {
        // Releases the VirusScanGeneral slot on every path that got past the guard, including
        // exceptions.
        TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.VirusScanGeneral);
      }
    }

    /// <summary>
    /// Pulls the virus scan list priorities from the master in one call and writes each Priority
    /// locally.
    /// </summary>
    public void InitializeVirusScanListPriorityDownload()
    {
      _log.Info(">> InitializeVirusScanListPriorityDownload()");

      if (!CHelper.GetMasterServer().ConfigurationSync.IsAvConfigurationEnabled)
      {
        _log.Info("AV Configuration is disabled...returning");
        _log.Info("<< InitializeVirusScanListPriorityDownload()");
        return;
      }

      // Same guard as the virus scan download, keyed on Module.VirusScanList_Priorities.
      if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName,
        Module.VirusScanList_Priorities) &&
        TrxMonitor.FirstTimeSyncReady)
      {
        _log.Info("Another full update is running...returning");
        _log.Info("<< InitializeVirusScanListPriorityDownload()");
        return;
      }

      try
      {
      CentralizationObj c = CHelper.GetMasterServer();

      _log.Info("Connecting to master server...");

      ChannelFactory<ISynchronizedConfiguration> f =
        CHelper.BuildChannelFactory(c.MultiNodeSetup.MasterServer,
                                    Convert.ToInt32(c.MultiNodeSetup.RemotePort));

      using (WcfClientChannel<ISynchronizedConfiguration> proxy =
        f.GetClientChannel<ISynchronizedConfiguration>())
      {
        ISynchronizedConfiguration objSync = proxy.Channel;

        DateTime dtNow = default(DateTime);

        _log.Info("Retrieving virus scan list priority...");

        using (CVSL_DBHandler vslHandler =
                 new CDBFactory(SetupType.Database).GetVirusScanListDB())
        {
          vslHandler.Init(CHelper.GetAvapicfgDBPath());
          // The date is taken from the single contract before the loop, so it is set even when
          // PriorityList is empty.
          VSLPriorityContract vslPContract = objSync.GetVirusScanListPriorityListFromMaster();
          dtNow = vslPContract.NewUpdateDate;
          foreach (Priority p in vslPContract.PriorityList)
          {
            vslHandler.UpdatePriority(p);
          }
        }
        CsForceRefresh();
        _log.Info("Retrieving virus scan...SUCCESS");

        // The timestamp is written through LogUpdateTimeStamp, not through the inline success or
        // failure check used by the other downloads.
        LogUpdateTimeStamp(Module.VirusScanList_Priorities, dtNow);

        _log.Info("<< InitializeVirusScanListPriorityDownload()");
      }

      }
      finally
      {
        TrxMonitor.EndUpdateSlave(Environment.MachineName,
          Module.VirusScanList_Priorities);
      }
    }

    /// <summary>
    /// Pulls the whole virus scan list from the master in one call and writes it with a single
    /// UpdateRule.
    /// </summary>
    public void InitializeVirusScanListDownload()
    {
      _log.Info(">> InitializeVirusScanListDownload()");

      if (!CHelper.GetMasterServer().ConfigurationSync.IsAvConfigurationEnabled)
      {
        _log.Info("AV Configuration is disabled...returning");
        _log.Info("<< InitializeVirusScanListDownload()");
        return;
      }

      // Guarded on Module.VirusScan_ItemList, which is separate from the priority and general
      // modules, so the three antivirus downloads hold separate slots.
      if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName,
        Module.VirusScan_ItemList) &&
        TrxMonitor.FirstTimeSyncReady)
      {
        _log.Info("Another full update is running...returning");
        _log.Info("<< InitializeVirusScanListDownload()");
        return;
      }

      try
      {
      CentralizationObj c = CHelper.GetMasterServer();

      _log.Info("Connecting to master server...");

      ChannelFactory<ISynchronizedConfiguration> f =
        CHelper.BuildChannelFactory(c.MultiNodeSetup.MasterServer,
                                    Convert.ToInt32(c.MultiNodeSetup.RemotePort));

      using (WcfClientChannel<ISynchronizedConfiguration> proxy =
        f.GetClientChannel<ISynchronizedConfiguration>())
      {
        ISynchronizedConfiguration objSync = proxy.Channel;

        _log.Info("Retrieving virus scan list...");

        DateTime dtNow;
        using (CVSL_DBHandler vslHandler =
                 new CDBFactory(SetupType.Database).GetVirusScanListDB())
        {
          vslHandler.Init(CHelper.GetAvapicfgDBPath());
          // One contract holds the entire list, so there is no paging here.
          VSLContract vsc = objSync.GetVirusScanListFromMaster();
          vslHandler.UpdateRule(vsc.VirusScanList);
          dtNow = vsc.NewUpdateDate;
        }
        CsForceRefresh();
        _log.Info("Retrieving virus scan...SUCCESS");

        LogUpdateTimeStamp(Module.VirusScan_ItemList, dtNow);

        _log.Info("<< InitializeVirusScanListDownload()");
      }

      }
      finally
      {
        TrxMonitor.EndUpdateSlave(Environment.MachineName,
          Module.VirusScan_ItemList);
      }
    }

    /// <summary>
    /// Downloads every advanced filtering rule from the master, one rule per request, and stores
    /// each with AddOrUpdateWholeRule.
    /// </summary>
    public void InitializeAdvancedFilteringDownload()
    {
      _log.Info(">> InitializeAdvancedFilteringDownload()");

      if (!CHelper.GetMasterServer().ConfigurationSync.IsAdvancedFilteringEnabled)
      {
        _log.Info("Advanced Filtering is disabled...returning");
        _log.Info("<< InitializeAdvancedFilteringDownload()");
        return;
      }

      // While this slot is held, AddToSlaveAdvancedFilteringUser and
      // DeleteFromSlaveAdvancedFilteringUser throw, because they check the same module.
      if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName,
        Module.AdvancedFiltering) &&
        TrxMonitor.FirstTimeSyncReady)
      {
        _log.Info("Another full update is running...returning");
        _log.Info("<< InitializeAdvancedFilteringDownload()");
        return;
      }

      try
      {
      CentralizationObj c = CHelper.GetMasterServer();

      _log.Info("Connecting to master server...");

      ChannelFactory<ISynchronizedConfiguration> f =
        CHelper.BuildChannelFactory(c.MultiNodeSetup.MasterServer,
                                    Convert.ToInt32(c.MultiNodeSetup.RemotePort));

      using (WcfClientChannel<ISynchronizedConfiguration> proxy =
        f.GetClientChannel<ISynchronizedConfiguration>())
      {
        ISynchronizedConfiguration objSync = proxy.Channel;

        // The rule count is read once, so the loop stops at this count even if the master's rules
        // change during paging.
        int cnt = objSync.GetAdvancedFilteringSizeFromMaster();
        DateTime dtNow = DateTime.MinValue;

        // A page size of 1 means each GetAdvancedFilteringFromMaster call returns one rule.
        ChunkSize cs = new ChunkSize {PageNumber = 1, PageSize = 1};

        _log.Info("Retrieving advanced filtering...");

        using (CAdvFltr_DBHandler db =
                 new CDBFactory(SetupType.Database).GetAdvancedFilteringDB())
        {
          db.Init(CHelper.GetAvapicfgDBPath());
          // Pages continue while the first index of the page is below the count. Example: cnt 3
          // gives pages 1, 2 and 3 (indexes 0, 1, 2), and page 4 stops because 3 is not below 3.
          // With cnt 0 no request is made, and dtNow stays DateTime.MinValue.
          while (((cs.PageNumber - 1) * cs.PageSize) < cnt)
          {
            ACFContract acfContract = objSync.GetAdvancedFilteringFromMaster(cs);
            db.AddOrUpdateWholeRule(acfContract.AdvancedRule);
            // The last page's NewUpdateDate becomes the local timestamp.
            dtNow = acfContract.NewUpdateDate;
            cs.PageNumber++;
          }
        }
        CsForceRefresh();
        _log.Info("Retrieving advanced filtering...SUCCESS");

        _log.Info("Updating local timestamp...");
        // This runs even when no rules were fetched, and then passes DateTime.MinValue.
        if (ControlLists.CHelper.UpdateLocalTimestamp(Module.AdvancedFiltering, dtNow))
        {
          _log.Info("Updating local timestamp...SUCCESS");
        }
        else
        {
          _log.Error("Updating local timestamp...FAILED");
        }
        _log.Info("<< InitializeAdvancedFilteringDownload()");
      }

      }
      finally
      {
        // Releases the AdvancedFiltering slot so the slave-side user methods stop throwing.
        TrxMonitor.EndUpdateSlave(Environment.MachineName,
          Module.AdvancedFiltering);
      }
    }
    #endregion
  }
}
