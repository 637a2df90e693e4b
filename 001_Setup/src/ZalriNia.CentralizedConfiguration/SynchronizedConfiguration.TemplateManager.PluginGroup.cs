/*
 * Methods for keeping a master node and its slave nodes in step over WCF, for the personal
 * whitelist, templates and plugin group rules. On the master, the Get…FromMaster methods read
 * local stores and return data stamped with the module's current timestamp. The
 * AddToMaster…/UpdateToMaster… methods queue one CMultiNodeHandler entry for each other host. On a
 * slave, the AddToSlave…/UpdateToSlave… methods compare module timestamps and either apply one
 * change or start a full Initialize…Download on a new thread. Full transfers are bracketed by
 * TrxMonitor.BeginUpdateSlave and EndUpdateSlave for this machine and module, and single-change
 * handlers throw while such a transfer runs.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using ZalriNia.ControlLists;
using ZalriNia.ControlLists.GeneralSettings.PluginGroup;
using ZalriNia.ControlLists.Personal.Blacklist;
using ZalriNia.ControlLists.Personal.Whitelist;
using ZalriNia.ControlLists.TemplateManager;
using ZalriNia.Logger;
using MEC;
using ZalriNia.Utilities;
using ZalriNia.Utilities.WCF;
using MEC.Configuration.Base;
using gsPluginGroup = MEC.Configuration.Base.PluginGroupContract;
using pwWhitelist = MEC.Configuration.Base.PWContract;

#endregion

namespace ZalriNia.CentralizedConfiguration
{
    public partial class SynchronizedConfiguration : ISynchronizedConfiguration
    {
        /// <summary>
        ///     Send personal whitelist to master in chunks
        /// </summary>
        public void SendPersonalWhitelistToMaster()
        {
            _log.Info(">> SendPersonalWhitelistToMaster()");

            #region Get Slave Config

            // When personal whitelist sync is off, it returns before BeginUpdateSlave, so there is
            // no slave update to end.
            if (!CHelper.GetMasterServer().ConfigurationSync.IsPersonalWLBLEnabled)
            {
                _log.Info("Personal Whitelist is disabled...returning");
                _log.Info("<< SendPersonalWhitelistToMaster()");
                return;
            }

            // It stops only if BeginUpdateSlave refuses and first-time sync is ready; before
            // first-time sync it carries on even when the begin call was refused.
            if (!TrxMonitor.BeginUpdateSlave(System.Environment.MachineName, Module.PersonalWhitelist) && TrxMonitor.FirstTimeSyncReady)
            {
                _log.Info("Another full update is running...returning");
                _log.Info("<< SendPersonalWhitelistToMaster()");
                return;
            }

            // The master connection settings are read again here, after the guards, and are used
            // only to build the channel.
            CentralizationObj masterServer = CHelper.GetMasterServer();

            #endregion

            #region Establish Connection

            _log.Info("Connecting to master server...");
            try
            {
            // The factory and client channel are built outside the inner try, so a connection
            // failure is not logged here and leaves the method, but the finally block still ends
            // the slave update.
            ChannelFactory<ISynchronizedConfiguration> cf = CHelper.BuildChannelFactory(masterServer.MultiNodeSetup.MasterServer,
                Convert.ToInt32(masterServer.MultiNodeSetup.RemotePort));
            using (WcfClientChannel<ISynchronizedConfiguration> ch = cf.GetClientChannel())
            {
                ISynchronizedConfiguration proxy = ch.Channel;

                #region Initialize CPWL DB

                // The whitelist database handle is disposed at the end of this block, whether or
                // not the send succeeded.
                using (CPWL_DBHandler pwl = new CDBFactory(SetupType.Plain).GetPersonalWhitelistDB())
                {
                    try
                    {
                        pwl.Init(CHelper.GetControlListDBPath());

                        // The local record count sets how many pages are sent; with zero records
                        // the loop below never runs and nothing reaches the master.
                        int nOfrecords = pwl.GetNumberOfWhitelistedEmails();
                        _log.Info("Personal Whitelist Size: [{0}]", nOfrecords);

                        #endregion

                        #region Send Data in chunks

                        int pageNumber = 0;
                        // Because of the post-increment, the test uses the page index before the
                        // step, while the body sees 1-based page numbers. With 250 records and a
                        // batch size of 100, the tests are 0, 100, 200 and 300 against 250, so
                        // pages 1, 2 and 3 are sent.
                        while (pageNumber++*Cfg.BatchSize < nOfrecords)
                        {
                            // Each page carries this node's current whitelist timestamp as
                            // NewUpdateDate.
                            pwWhitelist contract = new pwWhitelist
                            {
                                AllPersonalWhitelist = pwl.GetPersonalWhitelist(pageNumber, Cfg.BatchSize),
                                NewUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.PersonalWhitelist)
                            };

                            // One remote call per page; if one fails, the exception skips the
                            // remaining pages and is logged below.
                            proxy.AddToMasterPersonalWhitelist(contract);
                        }

                        #endregion
                    }
                    catch (Exception ex)
                    {
                        // Errors from reading or sending are logged and not rethrown, so the
                        // caller cannot tell a partial send from a complete one.
                        _log.Error("Error while sending personal whitelist to master. Error Message: {0}", ex.Message);
                        _log.Error("Full Error Details: {0}", ex.ToString());
                    }
                }

                _log.Info("<< SendPersonalWhitelistToMaster()");
            }
            }
            finally
            {

            #endregion

            // This runs on every path after the try is entered, which frees the module for the
            // next full update.
            TrxMonitor.EndUpdateSlave(System.Environment.MachineName, Module.PersonalWhitelist);
            }
        }

        /// <summary>
        ///     Fetch template names from Master
        /// </summary>
        public IList<string> GetTemplateNamesFromMaster()
        {
            _log.Info(">> GetTemplateNamesFromMaster()");
            // This runs on the master and answers slaves that call it through the proxy. The list
            // comes from the master's local templates folder.
            CTemplateManagerHandler templateManager = new CTemplateManagerHandler(CHelper.GetTemplatesPath());
            List<string> names = templateManager.GetAllTemplateNames();
            _log.Info("Number of templates on master [{0}]", names.Count);
            _log.Info("<< GetTemplateNamesFromMaster()");

            return names;
        }

        /// <summary>
        ///     Fetch Template Manager from Master
        /// </summary>
        public TEMContract GetTemplateManagerFromMaster(TemplateName templateName)
        {
            _log.Info(">> GetTemplateManagerFromMaster");
            _log.Info("Requesting Template {0}", templateName);
            // The empty contract made here is replaced by the handler's result on the next line.
            TEMContract result = new TEMContract();

            CTemplateManagerHandler templateManager = new CTemplateManagerHandler(CHelper.GetTemplatesPath());

            result = templateManager.GetTemplateManager(templateName.Name);
            // The master stamps its current template timestamp on the contract, and a slave's full
            // download stores it as its own after saving the templates.
            result.NewUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.TemplateManager);

            _log.Info("<< GetTemplateManagerFromMaster");
            return result;
        }

        /// <summary>
        ///     Schedule a template for the other hosts
        /// </summary>
        public void AddToMasterTemplateManager(TEMContract tmContract)
        {
            _log.Info(">> AddToMasterTemplateManager()");

            // This reads the master's own template sync switch. When it is off, no host gets a
            // scheduled entry.
            if (!CHelper.GetMasterServer().ConfigurationSync.IsTemplatesEnabled)
            {
                _log.Info("Templates sync is disabled...returning");
                _log.Info("<< AddToMasterTemplateManager()");
                return;
            }

            string sender = tmContract.SenderMachineName.ToLowerInvariant();
            string localMachine = System.Environment.MachineName.ToLowerInvariant();
            // OldUpdateDate is set to the master's current timestamp, and each slave compares it
            // with its own to decide whether one change is enough or a full download is needed.
            tmContract.OldUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.TemplateManager);

            // Both names are lower-cased above, so the sender and local-machine checks do not
            // depend on case.
            foreach (CentralizationHost host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                #region For each host schedule template

                // Do not add if the host is the local machine or the sender
                if (CHelper.IsServerNameEqualToMachineName(host.Server, localMachine) ||
                    CHelper.IsServerNameEqualToMachineName(host.Server, sender))
                    continue;

                _log.Info("Scheduling tx for [{0}]", host.Server);
                TemplateName tempData = new TemplateName
                {
                    Name = tmContract.TemplateName
                };
                // Only the template name is queued with an Add action, and the slave later fetches
                // the template body from the master by that name.
                CMultiNodeHandler.AddEntry(tempData, Module.TemplateManager, MultiNodeAction.Add, host.Server,
                    tmContract.NewUpdateDate, tmContract.OldUpdateDate);

                #endregion
            }

            _log.Info("<< AddToMasterTemplateManager()");
        }

        /// <summary>
        ///     Add Template manager to Slave list
        /// </summary>
        public void AddToSlaveTemplateManager(TEMContract tmContract)
        {
            // The check runs before any logging, so a caller gets an exception and no log entry
            // while a full template download holds this module.
            if (TrxMonitor.IsFullUpdateRunning(System.Environment.MachineName, Module.TemplateManager))
                throw new Exception("A full update is running");

            _log.Info(">> AddToSlaveTemplateManager()");

            #region Get Slave Config

            CentralizationObj masterServer = CHelper.GetMasterServer();

            if (!masterServer.ConfigurationSync.IsTemplatesEnabled)
            {
                _log.Info("Templates sync is disabled...returning");
                _log.Info("<< AddToSlaveTemplateManager()");
                return;
            }

            // The state is computed once from the contract's OldUpdateDate, and the same value is
            // used both for the full-download decision and for the timestamp update below.
            TimeStampState timeStampState = ControlLists.CHelper.GetTimeStampState(Module.TemplateManager, tmContract.OldUpdateDate);

            switch (timeStampState)
            {
                // An Outdated state means a single change cannot be applied on top of the local
                // templates, so the whole set is downloaded again instead.
                case TimeStampState.Outdated:
                    _log.Warn("Local timestamp is smaller then the old timestamp...forcing a full download.");
                    _log.Info("<< AddToSlaveTemplateManager()");
                    // The download runs on a new thread, and this call returns at once without
                    // waiting for it.
                    new Thread(InitializeTemplateManagerDownload).Start();
                    return;
            }

            #endregion

            _log.Info("Updating local database...");

            // The contract received carries only the template name, so the body is pulled from the
            // master over a fresh channel.
            using (
                WcfClientChannel<ISynchronizedConfiguration> ch =
                    CHelper.BuildChannelFactory(masterServer.MultiNodeSetup.MasterServer,
                        Convert.ToInt32(masterServer.MultiNodeSetup.RemotePort)).GetClientChannel())
            {
                ISynchronizedConfiguration proxy = ch.Channel;
                _log.Info("Retrieving Template from master...");

                TemplateName templateName = new TemplateName();
                templateName.Name = tmContract.TemplateName;

                // The master stamps the returned contract with its current timestamp, but this
                // method stores tmContract.NewUpdateDate, not newData.NewUpdateDate.
                TEMContract newData = proxy.GetTemplateManagerFromMaster(templateName);
                CTemplateManagerHandler templateManager = new CTemplateManagerHandler(CHelper.GetTemplatesPath());
                // A failed save returns before the timestamp step, so the local timestamp does not
                // move past content it did not store.
                if (!templateManager.AddTemplateManager(newData.TemplateName, newData.Template))
                {
                    _log.Error("Failed to save new template...returning");
                    _log.Info("<< AddToSlaveTemplateManager()");
                    return;
                }
            }

            _log.Info("Updating local database...SUCCESS");

            // The local timestamp is advanced only in the Update state, and in any other
            // non-Outdated state the template is saved while the timestamp stays as it was.
            switch (timeStampState)
            {
                case TimeStampState.Update:
                    _log.Info("Updating local timestamp...");
                    if (ControlLists.CHelper.UpdateLocalTimestamp(Module.TemplateManager, tmContract.NewUpdateDate))
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                    {
                        _log.Error("Updating local timestamp...FAILED");
                    }
                    break;
            }

            _log.Info("<< AddToSlaveTemplateManager()");
        }

        public void InitializeTemplateManagerDownload()
        {
            _log.Info(">> InitializeTemplateManagerDownload()");

            // This uses the same guard pattern as the whitelist upload: the switch check first,
            // then the TrxMonitor begin call that is ignored before first-time sync.
            if (!CHelper.GetMasterServer().ConfigurationSync.IsTemplatesEnabled)
            {
                _log.Info("Templates sync is disabled...returning");
                _log.Info("<< InitializeTemplateManagerDownload()");
                return;
            }

            if (!TrxMonitor.BeginUpdateSlave(System.Environment.MachineName, Module.TemplateManager) &&
                TrxMonitor.FirstTimeSyncReady)
            {
                _log.Info("Another full update is running...returning");
                _log.Info("<< InitializeTemplateManagerDownload()");
                return;
            }

            CentralizationObj masterServer = CHelper.GetMasterServer();
            _log.Info("Connecting to master server...");
            try
            {
            ChannelFactory<ISynchronizedConfiguration> cf = CHelper.BuildChannelFactory(masterServer.MultiNodeSetup.MasterServer,
                Convert.ToInt32(masterServer.MultiNodeSetup.RemotePort));
            using (WcfClientChannel<ISynchronizedConfiguration> ch = cf.GetClientChannel())
            {
                ISynchronizedConfiguration proxy = ch.Channel;


                // One remote call fetches the names and then one call per name fetches its
                // template, so the number of calls grows with the number of templates.
                IList<string> names = proxy.GetTemplateNamesFromMaster();
                // This starts as default(DateTime), which is DateTime.MinValue. If the master
                // returns no names, that value is what gets written as the local timestamp.
                DateTime newUpdateDate = new DateTime();

                _log.Info("Retrieving Template manager...");

                CTemplateManagerHandler templateManager = new CTemplateManagerHandler(CHelper.GetTemplatesPath());
                foreach (string name in names)
                {
                    TEMContract templateData = proxy.GetTemplateManagerFromMaster(new TemplateName {Name = name});
                    // The first template that fails to save ends the download. Templates already
                    // saved stay, and the timestamp is not updated, though the finally block still
                    // ends the slave update.
                    if (!templateManager.AddTemplateManager(templateData.TemplateName, templateData.Template))
                    {
                        _log.Error("Failed to save new template...returning");
                        _log.Info("<< InitializeTemplateManagerDownload()");
                        return;
                    }
                    // Each contract carries the master timestamp at the moment of its own request,
                    // so after the loop this holds the value from the last template fetched.
                    newUpdateDate = templateData.NewUpdateDate;
                }

                _log.Info("Retrieving Template manager...SUCCESS");

                _log.Info("Updating local timestamp...");
                if (ControlLists.CHelper.UpdateLocalTimestamp(Module.TemplateManager, newUpdateDate))
                {
                    _log.Info("Updating local timestamp...SUCCESS");
                }
                else
                {
                    _log.Error("Updating local timestamp...FAILED");
                }

                _log.Info("<< InitializeTemplateManagerDownload()");
            }
            }
            catch (Exception ex)
            {
                // Connection, remote and save exceptions are all logged here and not rethrown,
                // because this method may be running as a fire-and-forget thread.
                _log.Error("Error while downloading templates from master. Error Message: {0}", ex.Message);
                _log.Error("Full Error Details: {0}", ex.ToString());
            }
            finally
            {
            TrxMonitor.EndUpdateSlave(System.Environment.MachineName, Module.TemplateManager);
            }
        }

        /// <summary>
        ///     Fetch PluginGroup size from Master
        /// </summary>
        public int GetPluginGroupSizeFromMaster()
        {
            _log.Info(">> GetPluginGroupSizeFromMaster()");

            // When general settings sync is off, the master reports zero rows, so a slave's paged
            // download loop runs zero times.
            if (!CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled)
            {
                _log.Info("General Settings is disabled...returning");
                _log.Info("<< GetPluginGroupSizeFromMaster()");
                return 0;
            }

            int nOfRecords = 0;

            using (CPluSet_DBHandler stDB = new CDBFactory(SetupType.Plain).GetPluginGroupDB())
            {
                // A database that fails to open also yields zero, which looks the same as an empty
                // rule table to the caller.
                if (stDB.Init(CHelper.GetAvapicfgDBPath()))
                {
                    nOfRecords = stDB.GetNumberOfPluginGroupRules();
                }
            }

            _log.Info("PluginGroup Size [{0}]", nOfRecords);
            _log.Info("<< GetPluginGroupSizeFromMaster()");

            return nOfRecords;
        }

        /// <summary>
        ///     Fetch PluginGroup from Master as a chunked list
        /// </summary>
        public gsPluginGroup GetPluginGroupFromMaster(ChunkSize cs)
        {
            _log.Info(">> GetPluginGroupFromMaster");
            _log.Info("Requesting Page [{0}]", cs.PageNumber);
            _log.Info("Page Size [{0}]", cs.PageSize);
            gsPluginGroup result = new gsPluginGroup();
            // The timestamp is read before the page is read, and it is the value the slave ends up
            // storing after its last page.
            result.NewUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.PluginGroup);

            using (CPluSet_DBHandler stDB = new CDBFactory(SetupType.Plain).GetPluginGroupDB())
            {
                #region Set Ued DB

                stDB.Init(CHelper.GetAvapicfgDBPath());

                #endregion

                // The page number and size come straight from the slave's ChunkSize. The slave's
                // full download asks for one rule per page, starting at page 1.
                result.PluginGroup = stDB.GetPluginGroupRule(cs.PageNumber, cs.PageSize);
            }

            _log.Info("<< GetPluginGroupFromMaster");

            return result;
        }

        /// <summary>
        ///     Update PluginGroup rule on Master and schedule it for the other hosts
        /// </summary>
        public void UpdateToMasterPluginGroupRule(gsPluginGroup stContract)
        {
            // The master handles a single rule change here, either sent by a slave or raised
            // locally, and passes it on to the remaining hosts.
            _log.Info(">> UpdateToMasterPluginGroupRule(Rule Name [{0}])", stContract.PluginGroup.ID);

            if (!CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled)
            {
                _log.Info("General settings is disabled...returning");
                _log.Info("<< UpdateToMasterPluginGroupRule()");
                return;
            }

            string sender = stContract.SenderMachineName.ToLowerInvariant();
            string localMachine = System.Environment.MachineName.ToLowerInvariant();
            // OldUpdateDate is overwritten with the master's current timestamp before any check,
            // so the hosts below judge the change against the master's state and not the sender's.
            stContract.OldUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.PluginGroup);

            // update only if newer version
            if (ControlLists.CHelper.GetTimeStampState(Module.PluginGroup, stContract.NewUpdateDate) == TimeStampState.Newer)
            {
                // The master skips the change when its own plugin group timestamp is Newer than
                // the contract's NewUpdateDate. That return also skips the scheduling loop, so no
                // host gets the change.
                _log.Info("This server has a newer version of the module Plugin Group, skipping update.");
                _log.Info("<< UpdateToMasterPluginGroupRule()");
                stContract.OldUpdateDate = stContract.NewUpdateDate;
                return;
            }

            #region Add locally

            // When the sender is the master itself, the local database write is skipped and only
            // the other hosts are scheduled.
            if (!CHelper.IsServerNameEqualToMachineName(sender, localMachine))
            {
                using (CPluSet_DBHandler db = new CDBFactory(SetupType.Plain).GetPluginGroupDB())
                {
                    if (!db.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    if (!db.UpdateRule(stContract.PluginGroup))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                }

                // The refresh runs after the database handle is disposed. The early returns above
                // skip both the refresh and the scheduling for other hosts.
                CsForceRefresh();

                // Here the state is judged against NewUpdateDate. Only an Outdated result writes
                // NewUpdateDate locally, so the master's timestamp moves forward and never back.
                switch (ControlLists.CHelper.GetTimeStampState(Module.PluginGroup, stContract.NewUpdateDate))
                {
                    case TimeStampState.Outdated:
                        _log.Info("Updating local timestamp...");
                        if (ControlLists.CHelper.UpdateLocalTimestamp(Module.PluginGroup, stContract.NewUpdateDate))
                        {
                            _log.Info("Updating local timestamp...SUCCESS");
                        }
                        else
                        {
                            _log.Error("Updating local timestamp...FAILED");
                        }
                        break;
                }

                _log.Info("Successfully added to local db");
            }

            #region Delegate to others

            // Every host other than the master and the sender gets an Update entry carrying the
            // rule, the sender's NewUpdateDate and the master's OldUpdateDate.
            foreach (CentralizationHost host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                #region For each host schedule PluginGroup update

                // Do not add if the host is the local machine or the sender
                if (CHelper.IsServerNameEqualToMachineName(host.Server, localMachine) ||
                    CHelper.IsServerNameEqualToMachineName(host.Server, sender))
                    continue;

                _log.Info("Scheduling tx for [{0}]", host.Server);
                CMultiNodeHandler.AddEntry(stContract.PluginGroup, Module.PluginGroup, MultiNodeAction.Update, host.Server,
                    stContract.NewUpdateDate, stContract.OldUpdateDate);

                #endregion
            }

            #endregion

            #endregion

            _log.Info("<< UpdateToMasterPluginGroupRule()");
        }

        /// <summary>
        ///     Add PluginGroup to Slave list
        /// </summary>
        public void UpdateToSlavePluginGroupRule(gsPluginGroup stContract)
        {
            // As with templates, the busy check runs before logging, so while a full plugin group
            // download is running the single update throws to its caller.
            if (TrxMonitor.IsFullUpdateRunning(System.Environment.MachineName, Module.PluginGroup))
                throw new Exception("A full update is running");

            _log.Info(">> UpdateToSlavePluginGroupRule(Rule Name [{0}])", stContract.PluginGroup.ID);

            #region Get Slave Config

            CentralizationObj masterServer = CHelper.GetMasterServer();

            if (!masterServer.ConfigurationSync.IsGeneralSettingsEnabled)
            {
                _log.Info("General Settings is disabled...returning");
                _log.Info("<< UpdateToSlavePluginGroupRule()");
                return;
            }

            // check for time sync
            TimeStampState timeStampState = ControlLists.CHelper.GetTimeStampState(Module.PluginGroup, stContract.OldUpdateDate);

            // update only if newer version
            if (ControlLists.CHelper.GetTimeStampState(Module.PluginGroup, stContract.NewUpdateDate) == TimeStampState.Newer)
            {
                // This Newer check against NewUpdateDate comes before the Outdated check, so a
                // slave already ahead of the change neither applies it nor starts a full download.
                _log.Info("This server has a newer version of the module Plugin Group, skipping update.");
                _log.Info("<< UpdateToSlavePluginGroupRule()");
                // This only changes the contract object in this method. Nothing is written to the
                // database or to the local timestamp on this path.
                stContract.OldUpdateDate = stContract.NewUpdateDate;
                return;
            }

            // Outdated is judged against OldUpdateDate, meaning the slave missed earlier changes,
            // so it starts a full download on a new thread and returns.
            switch (timeStampState)
            {
                case TimeStampState.Outdated:
                    _log.Warn("Local timestamp is smaller then the old timestamp...forcing a full download.");
                    _log.Info("<< UpdateToSlavePluginGroupRule()");
                    new Thread(InitializePluginGroupDownload).Start();
                    return;
            }

            #endregion


            #region Modify local list

            _log.Info("Updating local database...");

            // The single rule is written with UpdateRule. The full download below uses
            // UpdateWholeRule for each page.
            using (CPluSet_DBHandler stDB = new CDBFactory(SetupType.Plain).GetPluginGroupDB())
            {
                if (!stDB.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< UpdateToSlavePluginGroupRule()");
                    return;
                }

                if (!stDB.UpdateRule(stContract.PluginGroup))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< UpdateToSlavePluginGroupRule()");
                    return;
                }
            }

            // The refresh is reached only after both the database open and the update succeed.
            CsForceRefresh();

            _log.Info("Updating local database...SUCCESS");

            #endregion

            // The timestamp moves to NewUpdateDate only when the state from OldUpdateDate was
            // Update. In other states the rule is stored and the timestamp is kept.
            switch (timeStampState)
            {
                case TimeStampState.Update:
                    _log.Info("Updating local timestamp...");
                    if (ControlLists.CHelper.UpdateLocalTimestamp(Module.PluginGroup, stContract.NewUpdateDate))
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                    {
                        _log.Error("Updating local timestamp...FAILED");
                    }
                    break;
            }

            _log.Info("<< UpdateToSlavePluginGroupRule()");
        }

        public void InitializePluginGroupDownload()
        {
            _log.Info(">> InitializePluginGroupDownload()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled)
            {
                _log.Info("General settings is disabled...returning");
                _log.Info("<< InitializePluginGroupDownload()");
                return;
            }

            // This is the same guard as the template download; the finally block below always ends
            // the update once the try is entered.
            if (!TrxMonitor.BeginUpdateSlave(System.Environment.MachineName, Module.PluginGroup) &&
                TrxMonitor.FirstTimeSyncReady)
            {
                _log.Info("Another full update is running...returning");
                _log.Info("<< InitializePluginGroupDownload()");
                return;
            }

            CentralizationObj masterServer = CHelper.GetMasterServer();
            _log.Info("Connecting to master server...");
            try
            {
            ChannelFactory<ISynchronizedConfiguration> cf = CHelper.BuildChannelFactory(masterServer.MultiNodeSetup.MasterServer,
                Convert.ToInt32(masterServer.MultiNodeSetup.RemotePort));
            using (WcfClientChannel<ISynchronizedConfiguration> ch = cf.GetClientChannel())
            {
                ISynchronizedConfiguration proxy = ch.Channel;

                #region Initialize DB

                // The master's own settings switch and database decide this count, so a disabled
                // or unreadable master gives zero.
                int nOfrecords = proxy.GetPluginGroupSizeFromMaster();
                // If no page is fetched, this stays DateTime.MinValue and is still written as the
                // local timestamp after the loop.
                DateTime newUpdateDate = new DateTime();

                #endregion

                #region Pull in chunks
                ChunkSize chunkSize = new ChunkSize();
                chunkSize.PageNumber = 1;
                // With a page size of 1, each remote call carries one rule, so the number of calls
                // equals the reported row count.
                chunkSize.PageSize = 1;
                _log.Info("Retrieving PluginGroup form master...");

                using (CPluSet_DBHandler stDB = new CDBFactory(SetupType.Plain).GetPluginGroupDB())
                {
                    // A failed database open returns inside the try, so the finally still releases
                    // the module, but no refresh or timestamp update happens.
                    if (!stDB.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        _log.Info("<< InitializePluginGroupDownload()");
                        return;
                    }

                    #region Initialize Download
                    // PageNumber starts at 1, so the left side is the count of rows already
                    // fetched. With 3 rows the tests are 0, 1, 2 and 3 against 3, so pages 1, 2
                    // and 3 are fetched and the loop stops.
                    while ((chunkSize.PageNumber - 1)*chunkSize.PageSize < nOfrecords)
                    {
                        gsPluginGroup stContract = proxy.GetPluginGroupFromMaster(chunkSize);
                        // A failed write stops the download partway through. Rows already written
                        // stay, and the refresh and timestamp update are skipped.
                        if (!stDB.UpdateWholeRule(stContract.PluginGroup))
                        {
                            _log.Error("Failed to update database with new list...returning");
                            _log.Info("<< InitializePluginGroupDownload()");
                            return;
                        }

                        // Each page carries the master's timestamp at the moment it was served,
                        // and the value from the last page is the one stored.
                        newUpdateDate = stContract.NewUpdateDate;

                        chunkSize.PageNumber++;
                    }
                    #endregion

                }

                // The refresh runs once, after the database handle is disposed and all pages are
                // written.
                CsForceRefresh();

                #endregion

                _log.Info("Retrieving PluginGroup settings...SUCCESS");

                _log.Info("Updating local timestamp...");
                // The timestamp is written only after every page has been fetched and saved.
                if (ControlLists.CHelper.UpdateLocalTimestamp(Module.PluginGroup, newUpdateDate))
                {
                    _log.Info("Updating local timestamp...SUCCESS");
                }
                else
                {
                    _log.Error("Updating local timestamp...FAILED");
                }

                _log.Info("<< InitializePluginGroupDownload()");
            }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, because this method may be running on
                // the background thread started by UpdateToSlavePluginGroupRule.
                _log.Error("Error while downloading plugin group from master. Error Message: {0}", ex.Message);
                _log.Error("Full Error Details: {0}", ex.ToString());
            }
            finally
            {
            // This releases the plugin group module, so the single-rule handler stops throwing and
            // later full downloads can begin.
            TrxMonitor.EndUpdateSlave(System.Environment.MachineName, Module.PluginGroup);
            }
        }
    }
}
