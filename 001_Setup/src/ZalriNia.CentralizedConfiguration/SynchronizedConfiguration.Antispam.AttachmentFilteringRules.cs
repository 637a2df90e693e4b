/*
 * Synchronizes the advanced filtering, antispam and attachment filtering rule sets between this
 * node and a master node over WCF channels. Push methods open a channel to the master and send
 * each local rule one at a time. Size and page methods answer remote callers from the local rule
 * database. Master-side add and update methods write an incoming rule locally unless this machine
 * sent it, then queue the change for every other configured host through CMultiNodeHandler. The
 * slave-side antispam update either applies one change or, when timestamps show a missed change,
 * starts a full paged download on a background thread. Full transfers for a module are bracketed
 * by TrxMonitor.BeginUpdateSlave and EndUpdateSlave, and every entry point first checks the
 * module's sync flag in the master server configuration.
 */
using System;
using System.Threading;
using ZalriNia.ControlLists;
using ZalriNia.ControlLists.ContentFiltering.AdvancedFiltering;
using ZalriNia.ControlLists.ContentFiltering.AttachmentFiltering;
using ZalriNia.ControlLists.GeneralSettings.Antispam;
using MEC.Configuration.Base;
using ZalriNia.Logger;
using ZalriNia.Utilities.WCF;
using ContentFilteringRules = MEC.Configuration.Base.ContentFilteringRules;

namespace ZalriNia.CentralizedConfiguration
{
    public partial class SynchronizedConfiguration : ISynchronizedConfiguration
    {
        /// <summary>
        /// ***
        /// 
        /// ADVANCED FILTERING
        /// 
        /// ***
        /// </summary>

        #region AdvancedFiltering

        public void SendAdvancedFilteringToMaster()
        {
            _log.Info(">> SendAdvancedFilteringToMaster()");

            // When sync for this module is off, the method returns before touching the transaction
            // monitor, so no EndUpdateSlave call is owed.
            if (CHelper.GetMasterServer().ConfigurationSync.IsAdvancedFilteringEnabled == false)
            {
                _log.Info("Advanced Filtering is disabled...returning");
                _log.Info("<< SendAdvancedFilteringToMaster()");
                return;
            }

            // A false result from BeginUpdateSlave means another full update holds the module, but
            // the method only gives up once FirstTimeSyncReady is true; before the first sync it
            // carries on regardless. This return sits outside the try, so EndUpdateSlave runs only
            // for calls that got past this check.
            if (TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.AdvancedFiltering) == false && TrxMonitor.FirstTimeSyncReady)
            {
                _log.Info("Another full update is running...returning");
                _log.Info("<< SendAdvancedFilteringToMaster()");
                return;
            }

            // The finally releases the module in the monitor even when building the channel or
            // connecting throws; the inner catch below covers only the database read and send
            // loop.
            try
            {
            var masterServer = CHelper.GetMasterServer();
            _log.Info("Connecting to master server...");
            // RemotePort is converted with Convert.ToInt32, so a non-numeric value throws here,
            // and the exception reaches the caller after the finally has run.
            var factory = CHelper.BuildChannelFactory(masterServer.MultiNodeSetup.MasterServer, Convert.ToInt32(masterServer.MultiNodeSetup.RemotePort));
            // Disposing the proxy at the end of this block closes the channel once all rules have
            // been sent or the loop has failed.
            using (var proxy = factory.GetClientChannel())
            {
                var master = proxy.Channel;

                using (CAdvFltr_DBHandler src = new CDBFactory(SetupType.SlaveServer).GetAdvancedFilteringDB())
                {
                    try
                    {
                        src.Init(CHelper.GetAvapicfgDBPath());

                        int iCount = src.GetNumberOfAdvancedFilteringRules();
                        _log.Info("Advanced Filtering Size: [{0}]", iCount);

                        // Rules are numbered from 1: the pre-increment loop visits 1 through
                        // iCount, for example indexes 1, 2 and 3 when iCount is 3, and makes no
                        // call when iCount is 0.
                        int index = 0;
                        while (++index <= iCount)
                        {
                            // Each rule is read as a page of size one, using its index as the page
                            // number, and is stamped with this node's current advanced filtering
                            // timestamp for the master to compare against its own.
                            var advFilteringContract = new ACFContract
                            {
                                AdvancedRule = src.GetAdvancedFilteringRule(index, 1), //Get filtering list
                                NewUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.AdvancedFiltering),
                            };

                            // Each rule is one remote call; an exception on any rule jumps to the
                            // catch below, so the rules after it are not sent.
                            master.AddToMasterAdvancedFilteringRule(advFilteringContract);
                        }
                    }

                    catch (Exception ex)
                    {
                        // The error is logged and not rethrown, so the caller sees a normal return
                        // and the finally still releases the module.
                        _log.Error("Error while sending attachment filtering to master. Error Message: {0}", ex.Message);
                        _log.Error("Full Error Details: {0}", ex.ToString());
                    }
                }
            }

            _log.Info("<< SendAdvancedFilteringToMaster()");

            }
            finally
            {
                TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.AdvancedFiltering);
            }
        }

        #endregion AdvancedFiltering

        /// <summary>
        /// ***
        /// 
        /// ANTISPAM
        /// 
        /// ***
        /// </summary>

        #region GeneralSettings - Antispam

        public int GetAntispamSizeFromMaster()
        {
            _log.Info(">> GetAntispamSizeFromMaster()");

            // Returning 0 while General Settings sync is off makes a downloading node's page loop
            // run zero times.
            if (CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled == false)
            {
                _log.Info("General Settings is disabled...returning");
                _log.Info("<< GetAntispamSizeFromMaster()");
                return 0;
            }

            int iCount = 0;
            {
                using (CAntSet_DBHandler antispamDB = (new CDBFactory(SetupType.SlaveServer)).GetAntispamDB())
                {
                    // If Init fails, the count stays 0 instead of throwing, so callers see an
                    // empty list.
                    if (antispamDB.Init(CHelper.GetAntispamConfigPath()))
                    {
                        iCount = antispamDB.GetNumberOfAntispamRules();
                    }
                }
            }

            _log.Info("Antispam Size [{0}]", iCount);
            _log.Info("<< GetAntispamSizeFromMaster()");

            return iCount;
        }

        /// <summary>
        /// Serves one page of antispam rules to a remote caller: PageNumber and PageSize go
        /// straight to GetAntispamRule, and the contract carries this node's current antispam
        /// timestamp so the receiver can store it. Unlike the size method, this one does not check
        /// the General Settings flag.
        /// </summary>
        public AntispamContract GetAntispamFromMaster(ChunkSize cs)
        {
            _log.Info(">> GetAntispamFromMaster");
            _log.Info("Requesting Page [{0}]", cs.PageNumber);
            _log.Info("Page Size [{0}]", cs.PageSize);

            var stContract = new AntispamContract()
            {
                NewUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.Antispam),
            };

            using (CAntSet_DBHandler antispamDB = (new CDBFactory(SetupType.SlaveServer)).GetAntispamDB())
            {
                antispamDB.Init(CHelper.GetAntispamConfigPath());
                stContract.Antispam = antispamDB.GetAntispamRule(cs.PageNumber, cs.PageSize);
            }

            _log.Info("<< GetAntispamFromMaster");
            return stContract;
        }
        
         // Add To Master Specific Rule 

        public void UpdateToMasterAntispamRule(AntispamContract stContract)
        {
            _log.Info(">> UpdateToMasterAntispamRule(Rule Name [{0}])", stContract.Antispam.ID);

            if (CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled == false)
            {
                _log.Info("General settings is disabled...returning");
                _log.Info("<< UpdateToMasterAntispamRule()");
                return;
            }

            // Both names are lowercased so the sender and self comparisons here and in the host
            // loop ignore case.
            string senderMachineName = stContract.SenderMachineName.ToLowerInvariant();
            string currentMachineName = Environment.MachineName.ToLowerInvariant();

            // OldUpdateDate is set to this node's timestamp before any change, so each queued
            // entry carries the previous and the new timestamp; UpdateToSlaveAntispamRule compares
            // the previous one with its own to detect a missed change.
            stContract.OldUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.Antispam);

            // Check to make sure we have a newer version that what we have now
            var timeStampState = ControlLists.CHelper.GetTimeStampState(Module.Antispam, stContract.NewUpdateDate);
            // When the incoming NewUpdateDate compares Equal, nothing is written and nothing is
            // forwarded to other hosts; only the contract's OldUpdateDate is overwritten with
            // NewUpdateDate.
            if (timeStampState == TimeStampState.Equal)
            {
                _log.Info("This server has a newer version of the module Antispam, skipping update.");
                _log.Info("<< UpdateToMasterAntispamRule()");
                stContract.OldUpdateDate = stContract.NewUpdateDate;
                return;
            }

            // Only update the sender if it's not the current machine
            if (CHelper.IsServerNameEqualToMachineName(senderMachineName, currentMachineName) == false)
            {
                // Only a change from another machine is written here; a change sent by this
                // machine is skipped in this block and only forwarded.
                using (CAntSet_DBHandler dbHandler = (new CDBFactory(SetupType.SlaveServer)).GetAntispamDB())
                {
                    // A failed Init or UpdateRule returns at once, so the change is neither
                    // timestamped nor forwarded to the other hosts.
                    if (dbHandler.Init(CHelper.GetAntispamConfigPath()) == false)
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    if (!dbHandler.UpdateRule(stContract.Antispam))
                    {
                        _log.Error("Failed to update database with new list...returning");
                    return;
                }
            }

                // If the timestamp of the master is older, update it in db
                var masterTimeStampState = ControlLists.CHelper.GetTimeStampState(Module.Antispam, stContract.NewUpdateDate);
                // The local timestamp moves to NewUpdateDate only when GetTimeStampState reports
                // First, the case the comment above calls the master being older; in any other
                // state the rule is written but the timestamp stays.
                if (masterTimeStampState == TimeStampState.First)
                {
                    _log.Info("Updating local timestamp...");
                    bool success = ControlLists.CHelper.UpdateLocalTimestamp(Module.Antispam, stContract.NewUpdateDate);

                    if (success)
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                    {
                        _log.Error("Updating local timestamp...FAILED");
                    }
                }
                _log.Info("Successfully added to local db");
            }

            // Send to all nodes, except the sender and the current machine
            foreach (var host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                // Every configured host other than this machine and the sender gets a queued
                // Update entry; the sending itself happens in CMultiNodeHandler. For hosts A, B
                // and C, with this node A and sender B, only C is queued.
                if ((! CHelper.IsServerNameEqualToMachineName(host.Server,currentMachineName)) && (! CHelper.IsServerNameEqualToMachineName(host.Server,senderMachineName)))
                {
                    _log.Info("Scheduling tx for [{0}]", host.Server);
                    CMultiNodeHandler.AddEntry(stContract.Antispam, Module.Antispam, MultiNodeAction.Update, host.Server, stContract.NewUpdateDate, stContract.OldUpdateDate);
                }
            }
            _log.Info("<< UpdateToMasterAntispamRule()");
        }

        // *** Update To Slave Server  
        public void UpdateToSlaveAntispamRule(AntispamContract stContract)
        {
            // An incremental change is refused with an exception while a full antispam update is
            // running, rather than being written into the database in the middle of the download.
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.Antispam))
            {
                throw new Exception("A full update is running");
            }
            _log.Info(">> UpdateToSlaveAntispamRule(Rule Name [{0}])", stContract.Antispam.ID);

            if (CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled == false)
            {
                _log.Info("General Settings is disabled...returning");
                _log.Info("<< UpdateToSlaveAntispamRule()");
                return;
            }

            // This compares the master's previous timestamp with the local one and is computed
            // before any write, since both the missed-change test and the later timestamp update
            // depend on it.
            var localStateTimeStamp = ControlLists.CHelper.GetTimeStampState(Module.Antispam, stContract.OldUpdateDate);

            // Check to make sure we have a newer version that what we have now
            var timeStampState = ControlLists.CHelper.GetTimeStampState(Module.Antispam, stContract.NewUpdateDate);
            if (timeStampState == TimeStampState.Equal)
            {
                _log.Info("This server has a newer version of the module Antispam, skipping update.");
                _log.Info("<< UpdateToSlaveAntispamRule()");
                stContract.OldUpdateDate = stContract.NewUpdateDate;
                return;
            }

            // First for OldUpdateDate is read here as the local timestamp being behind the
            // master's previous one, meaning at least one change was missed; the rule is not
            // applied and a full download replaces the whole list instead.
            if (localStateTimeStamp == TimeStampState.First)
            {
                _log.Warn("Local timestamp is smaller then the old timestamp...forcing a full download.");
                _log.Info("<< UpdateToSlaveAntispamRule()");
                // The download runs on its own thread so this call returns at once;
                // LogDownloadFailure wraps InitializeAntispamDownload, which takes the module in
                // the transaction monitor itself.
                var thread = new Thread(() => LogDownloadFailure(InitializeAntispamDownload));
                thread.Start();
                return;
            }

            _log.Info("Updating local database...");

            using (CAntSet_DBHandler dbHandler = (new CDBFactory(SetupType.SlaveServer)).GetAntispamDB())
                {
                // On a failed Init or UpdateRule the method returns before the timestamp step, so
                // the local timestamp never advances past a change that was not stored.
                if (dbHandler.Init(CHelper.GetAntispamConfigPath()) == false)
                    {
                        _log.Error("Failed to initialize database...returning");
                    _log.Info("<< UpdateToSlaveAntispamRule()");
                        return;
                    }

                if (!dbHandler.UpdateRule(stContract.Antispam))
                    {
                        _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< UpdateToSlaveAntispamRule()");
                        return;
                    }
                }

            _log.Info("Updating local database...SUCCESS");

            // If the timestamp of the master is older, update it in db
            if (localStateTimeStamp == TimeStampState.Second)
                {
                    // The local timestamp is advanced only when OldUpdateDate compared as Second;
                    // in any other state the rule is stored but the timestamp is left as it was.
                    _log.Info("Updating local timestamp...");
                    bool success = ControlLists.CHelper.UpdateLocalTimestamp(Module.Antispam, stContract.NewUpdateDate);

                    if (success)
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                    {
                        _log.Error("Updating local timestamp...FAILED");
                    }
                }
            _log.Info("<< UpdateToSlaveAntispamRule()");
            }

        /// <summary>
        /// Replaces the local antispam rules with the master's by asking for the master's rule
        /// count and then fetching and writing every rule page by page, then stores the timestamp
        /// from the last page as the local antispam timestamp.
        /// </summary>
        public void InitializeAntispamDownload()
        {
            _log.Info(">> InitializeAntispamDownload()");

            if (CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled == false)
            {
                _log.Info("General settings is disabled...returning");
                _log.Info("<< InitializeAntispamDownload()");
                return;
            }

            // Same gate as the other full transfers: the method stops only if another full update
            // holds the module and FirstTimeSyncReady is already true.
            if (TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.Antispam) == false && TrxMonitor.FirstTimeSyncReady)
            {
                _log.Info("Another full update is running...returning");
                _log.Info("<< InitializeAntispamDownload()");
                return;
            }

            try
            {

            var masterServer = CHelper.GetMasterServer();
            _log.Info("Connecting to master server...");
            var factory = CHelper.BuildChannelFactory(masterServer.MultiNodeSetup.MasterServer, Convert.ToInt32(masterServer.MultiNodeSetup.RemotePort));
            using (var proxy = factory.GetClientChannel())
            {

                var master = proxy.Channel;

                // Get the size of the Antispam list of the Master
                int iMasterSize = master.GetAntispamSizeFromMaster();

                // Timestamp of the last rule
                var dtTimeStamp = new DateTime();

                // Pages of size one starting at page 1 make the page number equal the rule index.
                // With a master size of 3 the loop fetches pages 1, 2 and 3 and stops at page 4,
                // since 3 * 1 is not less than 3; with size 0 no page is requested.
                var cs = new ChunkSize();
                cs.PageNumber = 1;
                cs.PageSize = 1;

                _log.Info("Retrieving Antispam form master...");

                using (CAntSet_DBHandler dbHandler = (new CDBFactory(SetupType.SlaveServer)).GetAntispamDB())
                {
                    dbHandler.Init(CHelper.GetAntispamConfigPath());
                

                    // Copy all the elements from master
                    while (((cs.PageNumber - 1)*cs.PageSize) < iMasterSize)
                    {
                        // Page one by one since we are size limited in dog
                        // NOTE: Modify this value if the WCF returned dataset is large
                        var stContract = master.GetAntispamFromMaster(cs);

                        // Each fetched page is written with UpdateWholeRule through the one
                        // handler opened above, so all pages go through a single Init.
                        dbHandler.UpdateWholeRule(stContract.Antispam);

                        // Every page carries the master's timestamp at the time it was served;
                        // only the last one is kept. If no page was fetched, the default DateTime
                        // value is what gets stored below.
                        dtTimeStamp = stContract.NewUpdateDate;
                        cs.PageNumber++;

                    }
                }
                _log.Info("Retrieving Antispam settings...SUCCESS");
                _log.Info("Updating local timestamp...");
                // The timestamp is written after the database handler has been disposed, and a
                // failure here is only logged, leaving the downloaded rules in place.
                bool success = ControlLists.CHelper.UpdateLocalTimestamp(Module.Antispam, dtTimeStamp);
                if (success)
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                    {
                        _log.Error("Updating local timestamp...FAILED");
                    }
                _log.Info("<< InitializeAntispamDownload()");
            }

            }
            finally
            {
                // The monitor entry taken above is released on every path through the try,
                // including a failed connection or remote call, which propagate to the caller.
                TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.Antispam);
            }
        }

        /// <summary>
        /// Pushes every local antispam rule to the master one at a time, each through the master's
        /// UpdateToMasterAntispamRule, while holding the antispam module in the transaction
        /// monitor.
        /// </summary>
        public void SendAntispamToMaster()
        {
            _log.Info(">> SendAntispamToMaster()");

            if (CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled == false)
            {
                _log.Info("General settings is disabled...returning");
                _log.Info("<< SendAntispamToMaster()");
                return;
            }

            if (TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.Antispam) == false && TrxMonitor.FirstTimeSyncReady)
            {
                _log.Info("Another full update is running...returning");
                _log.Info("<< SendAntispamToMaster()");
                return;
            }

            try
            {
            var masterServer = CHelper.GetMasterServer();
            _log.Info("Connecting to master server...");
            var factory = CHelper.BuildChannelFactory(masterServer.MultiNodeSetup.MasterServer, Convert.ToInt32(masterServer.MultiNodeSetup.RemotePort));
            using (var proxy = factory.GetClientChannel())
            {
                var master = proxy.Channel;

                using (CAntSet_DBHandler src = (new CDBFactory(SetupType.SlaveServer)).GetAntispamDB())
                {
                    try
                    {
                        src.Init(CHelper.GetAntispamConfigPath());

                        int iCount = src.GetNumberOfAntispamRules();
                        _log.Info("Antispam settings Size: [{0}]", iCount);
                        int index = 0;
                        while (++index <= iCount)
                        {
                            var stContract = new AntispamContract();
                            stContract.Antispam = src.GetAntispamRule(index, 1); //Get filtering list
                            // Each contract is stamped with this node's current antispam
                            // timestamp, which the master compares with its own before writing and
                            // forwarding.
                            stContract.NewUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.Antispam);
                            // The master writes the rule unless it matches its own timestamp and
                            // queues it for the other hosts, so one push reaches every node.
                            master.UpdateToMasterAntispamRule(stContract);

                        }
                    }

                    catch (Exception ex)
                    {
                        // As in the advanced filtering push, the first failing rule ends the loop
                        // and is only logged.
                        _log.Error("Error while sending general settings to master. Error Message: {0}", ex.Message);
                        _log.Error("Full Error Details: {0}", ex.ToString());
                    }
                }

                _log.Info("<< SendAntispamToMaster()");
            }
            }
            finally
            {
                TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.Antispam);
            }
        }


        #endregion GeneralSettings - Antispam

        /// <summary>
        /// ***
        /// 
        /// ATTACHMENT FILTERING
        /// 
        /// ***
        /// </summary>

        #region ContentFiltering - AttachmentFiltering

        public int GetAttachmentFilteringSizeFromMaster()
        {
            _log.Info(">> GetAttachmentFilteringSizeFromMaster()");

            if (CHelper.GetMasterServer().ConfigurationSync.IsAttachmentFilteringEnabled == false)
            {
                _log.Info(AttachmentFilterDisabled);
                _log.Info("<< GetAttachmentFilteringSizeFromMaster()");
                return 0;
            }

            int iCount = 0;
            {
                using (var attachmentFilteringDb = (new CDBFactory(SetupType.SlaveServer)).GetAttachmentFilteringDB())
                {
                    // Attachment filtering reads the same database path, from GetAvapicfgDBPath,
                    // as advanced filtering; a failed Init leaves the count at 0.
                    if (attachmentFilteringDb.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        iCount = attachmentFilteringDb.GetNumberOfAttachmentFilteringRules();
                    }
                }
            }

            _log.Info("Attachment Filtering Size [{0}]", iCount);
            _log.Info("<< GetAttachmentFilteringSizeFromMaster()");

            return iCount;
        }

        /// <summary>
        /// Serves one page of attachment filtering rules, passing PageNumber and PageSize straight
        /// to GetAttachmentFilteringRule and attaching this node's attachment filtering timestamp;
        /// no sync flag check is made here.
        /// </summary>
        public AFContract GetAttachmentFilteringFromMaster(ChunkSize cs)
        {
            _log.Info(">> GetAttachmentFilteringFromMaster");
            _log.Info("Requesting Page [{0}]", cs.PageNumber);
            _log.Info("Page Size [{0}]", cs.PageSize);

            var stContract = new AFContract()
            {
                NewUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.AttachmentFiltering),
            };

            using (CAttachFltr_DBHandler src = (new CDBFactory(SetupType.SlaveServer)).GetAttachmentFilteringDB())
            {
                src.Init(CHelper.GetAvapicfgDBPath());
                stContract.AttachmentRule = src.GetAttachmentFilteringRule(cs.PageNumber, cs.PageSize);
            }

            _log.Info("<< GetAttachmentFilteringFromMaster");
            return stContract;
        }

        // Add To Master Specific Rule 

        public void AddToMasterAttachmentFilteringRule(AFContract afContract)
        {
            // Add and update share one master-side path; this one passes the Create action and
            // AddRule as the database operation.
            ModifyMasterAttachmentFilteringRule(afContract, "AddToMasterAttachmentFilteringRule", MultiNodeAction.Create, (handler, filtering) => handler.AddRule(filtering));
        }
        
        /// <summary>
        /// Holds the master-side logic for attachment filtering changes; only the database
        /// operation, the multi-node action and the logged method name differ between add and
        /// update.
        /// </summary>
        private void ModifyMasterAttachmentFilteringRule(AFContract afContract, string methodName, MultiNodeAction multiNodeAction, Func<CAttachFltr_DBHandler, ContentFilteringRules.AttachmentFiltering, bool> modifyRule)
        {
            // A null contract throws before anything is logged or written.
            if (afContract == null)
                throw new ArgumentNullException(nameof(afContract));

            _log.Info($">> {methodName}(Rule Name [{afContract.AttachmentRule.DisplayName}])");

            if (CHelper.GetMasterServer().ConfigurationSync.IsAttachmentFilteringEnabled == false)
            {
                _log.Info(AttachmentFilterDisabled);
                _log.Info($"<< {methodName}()");
                return;
            }

            string senderMachineName = afContract.SenderMachineName.ToLowerInvariant();
            string currentMachineName = Environment.MachineName.ToLowerInvariant();

            // As with antispam, the contract keeps this node's timestamp from before the change as
            // OldUpdateDate. No Equal-timestamp check is made here, so a change from another
            // sender is always written.
            afContract.OldUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.AttachmentFiltering);

            // Only update the sender if it's not the current machine
            if (CHelper.IsServerNameEqualToMachineName(senderMachineName, currentMachineName) == false)
            {
                using (var handler = new CDBFactory(SetupType.SlaveServer).GetAttachmentFilteringDB())
                {
                    if (handler.Init(CHelper.GetAvapicfgDBPath()) == false)
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    // A false result from the supplied operation returns before the refresh, the
                    // timestamp step and any forwarding to other hosts.
                    if (!modifyRule(handler, afContract.AttachmentRule))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                }
                // The refresh runs only after a successful write from another sender; when this
                // machine is the sender nothing is written and no refresh happens.
                CsForceRefresh();

                // If the timestamp of the master is older, update it in db
                var masterTimeStampState = ControlLists.CHelper.GetTimeStampState(Module.AttachmentFiltering, afContract.NewUpdateDate);
                if (masterTimeStampState == TimeStampState.First)
                {
                    _log.Info("Updating local timestamp...");
                    bool success = ControlLists.CHelper.UpdateLocalTimestamp(Module.AttachmentFiltering, afContract.NewUpdateDate);

                    if (success)
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                    {
                        _log.Error("Updating local timestamp...FAILED");
                    }
                }
                _log.Info("Successfully added to local db");
            }

            // Forwarding runs whether or not this node wrote the rule, but an early return above
            // stops it.
            SendUpdateMasterAttachmentFilteringRule(afContract, multiNodeAction, currentMachineName, senderMachineName);
            _log.Info($"<< {methodName}()");
        }

        /// <summary>
        /// Queues the change for every configured host except this machine and the sender; the
        /// supplied action tells receivers whether to create or update the rule.
        /// </summary>
        private static void SendUpdateMasterAttachmentFilteringRule(AFContract afContract, MultiNodeAction multiNodeAction, string currentMachineName, string senderMachineName)
        {
            // Send to all nodes, except the sender and the current machine
            foreach (var host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if ((!CHelper.IsServerNameEqualToMachineName(host.Server, currentMachineName)) && (!CHelper.IsServerNameEqualToMachineName(host.Server, senderMachineName)))
                {
                    _log.Info("Scheduling tx for [{0}]", host.Server);
                    CMultiNodeHandler.AddEntry(afContract.AttachmentRule, Module.AttachmentFiltering, multiNodeAction, host.Server, afContract.NewUpdateDate, afContract.OldUpdateDate);
                }
            }
        }

        // *** Add To Slave Server  

        public void AddToSlaveAttachmentFilteringRule(AFContract afContract)
        {
            // The slave-side add delegates to the shared slave helper, with the method name for
            // logging and AddRule as the database operation.
            ModifySlaveAttachmentFilteringRule(afContract, "AddToSlaveAttachmentFilteringRule", (handler, list) => handler.AddRule(list));
        }

        // *** Update To Master Specific Rule 

        public void UpdateToMasterAttachmentFilteringRule(AFContract afContract)
        {
            // Update follows the same master path as add, with the Update action and UpdateRule in
            // place of AddRule.
            ModifyMasterAttachmentFilteringRule(afContract, "UpdateToMasterAttachmentFilteringRule", MultiNodeAction.Update, (handler, filtering) => handler.UpdateRule(filtering));
        }

        #endregion ContentFiltering - AttachmentFiltering
    }
}
