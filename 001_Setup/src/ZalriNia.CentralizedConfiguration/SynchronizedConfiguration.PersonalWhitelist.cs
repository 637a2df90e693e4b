/*
 * Keeps the personal whitelist in step across the nodes of a multi-node setup. The master-side
 * methods (AddToMaster, DeleteFromMaster, UpdateToMaster) apply a change that came from another
 * machine to the local control-list database. They may advance the local timestamp, then queue the
 * same contract for every other configured host through CMultiNodeHandler, carrying both the
 * contract's NewUpdateDate and the local timestamp read before the change. The slave-side methods
 * compare the local timestamp with the contract's OldUpdateDate: on SmallerNew they start a full
 * download instead of applying the change, otherwise they apply it and adopt NewUpdateDate only
 * when the state is Equal. The full download asks the master for its list size and pulls pages
 * through GetPersonalWhitelistFromMaster, between TrxMonitor.BeginUpdateSlave and EndUpdateSlave.
 * Every add, delete, update and download method here returns early when IsPersonalWLBLEnabled is
 * off.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using ZalriNia.ControlLists;
using ZalriNia.ControlLists.Personal.Whitelist;
using ZalriNia.Logger;
using ZalriNia.Utilities;
using ZalriNia.Utilities.WCF;
using MEC.Configuration.Base;

namespace ZalriNia.CentralizedConfiguration
{
    public partial class SynchronizedConfiguration : ISynchronizedConfiguration
    {
        #region ISynchronizedConfiguration Members

        /// <summary>
        /// Serves one page of this node's whitelist, together with the enabled flag and the current
        /// timestamp, in a single contract; RetrievePersonalWhitelist on another node calls it
        /// repeatedly with increasing page numbers.
        /// </summary>
        public PWContract GetPersonalWhitelistFromMaster(ChunkSize cs)
        {
            _log.Info(">> GetWhitelistInChunks");
            _log.Info("Requesting Page [{0}]", cs.PageNumber);
            _log.Info("Page Size [{0}]", cs.PageSize);

            PWContract retVal = new PWContract();

            // The timestamp is read before the database page, so the contract carries the
            // timestamp as it stood when the request began.
            retVal.NewUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.PersonalWL);

            using (CPWL_DBHandler whtDB = new CDBFactory(SetupType.Master).GetPersonalWhitelistDB())
            {
                whtDB.Init(CHelper.GetControlListDBPath());
                retVal.AllPersonalWhitelist = whtDB.GetPersonalWhitelist(cs.PageNumber, cs.PageSize);
                retVal.IsPersonalWhitelistEnabled = whtDB.GetIsPersonalWhitelistEnabled();
            }

            _log.Info("<< GetWhitelistInChunks");
            return retVal;
        }
        
        /// <summary>
        /// Applies additions received from a sender node, then forwards them. When the sender is
        /// this machine, the local database is not written here and only the fan-out to the other
        /// hosts happens.
        /// </summary>
        public void AddToMasterPersonalWhitelist(PWContract pwlContract)
        {
            _log.Info(">> AddToMasterPersonalWhitelist(List size [{0}], TimeStamp [{1}])", pwlContract.AllPersonalWhitelist.Count, pwlContract.NewUpdateDate.ToString("dd/MM/yyyy HH:mm:ss.fff"));

            // The disabled check comes before any database or timestamp access, so in that case
            // nothing is written and nothing is queued for other hosts.
            if (!CHelper.GetMasterServer().ConfigurationSync.IsPersonalWLBLEnabled)
            {
                _log.Info("Personal Whitelist is disabled...returning");
                _log.Info("<< AddToMasterPersonalWhitelist()");
                return;
            }
            
            // Both names are lower-cased before comparison; the host names from MultiNodeSetup
            // used further down are passed to IsServerNameEqualToMachineName as they are.
            var sender = pwlContract.SenderMachineName.ToLowerInvariant();
            var recepient = System.Environment.MachineName.ToLowerInvariant();

            // OldUpdateDate is overwritten with this node's timestamp from before the change.
            // Receiving slaves compare their own timestamp against it, and it keeps this earlier
            // value even if the local timestamp is advanced further down.
            pwlContract.OldUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.PersonalWL);

            if (!CHelper.IsServerNameEqualToMachineName(sender, recepient))
            {
                #region Update My Data

                using (CPWL_DBHandler whtDB = new CDBFactory(SetupType.Master).GetPersonalWhitelistDB())
                {
                    // Each early return in this block also skips the fan-out loop, so no other
                    // host receives a change that could not be stored here, and the exit log line
                    // is not written.
                    if (!whtDB.Init(CHelper.GetControlListDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    if (!whtDB.AddOrUpdate(pwlContract.AllPersonalWhitelist))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }

                    _log.Info("Successfully added to local db");
                }

                // The database change is kept whatever the state, but the local timestamp moves to
                // NewUpdateDate only when GetTimeStampState reports SmallerNew for it.
                TimeStampState tmState = ControlLists.CHelper.GetTimeStampState(Module.PersonalWL, pwlContract.NewUpdateDate);

                if (tmState == TimeStampState.SmallerNew)
                {
                    #region Update TimeStamp

                    _log.Info("Updating local timestamp...");

                    if (ControlLists.CHelper.UpdateLocalTimestamp(Module.PersonalWL, pwlContract.NewUpdateDate))
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                    {
                        _log.Error("Updating local timestamp...FAILED");
                    }

                    #endregion
                }

                #endregion
            }           

            // don't send to self..in any case
            foreach (var host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                // One entry is queued per host that is neither this machine nor the sender. For
                // example, with hosts A, B and C, a change sent by A and handled on B is queued
                // only for C; a host listed twice is queued twice.
                if ((!CHelper.IsServerNameEqualToMachineName(host.Server, recepient)) &&
                    (!CHelper.IsServerNameEqualToMachineName(host.Server, sender))) // do not send to sender
                {
                    _log.Info("Scheduling tx for [{0}]", host.Server);

                    // The entry carries both timestamps so the receiving slave can run the
                    // OldUpdateDate comparison done in AddToSlavePersonalWhitelist.
                    CMultiNodeHandler.AddEntry(pwlContract, Module.PersonalWL, MultiNodeAction.Add, host.Server, pwlContract.NewUpdateDate, pwlContract.OldUpdateDate);
                }
            }
            _log.Info("<< AddToMasterPersonalWhitelist()");
        }

        /// <summary>
        /// Applies additions forwarded by a master node, but only if this node's timestamp matches
        /// the state the master had before the change.
        /// </summary>
        public void AddToSlavePersonalWhitelist(PWContract pwlContract)
        {
            #region Check if we are doing a full update

            // An exception is thrown here instead of a plain return, so the calling node sees the
            // call fail while a full download for this module is in progress.
            if (TrxMonitor.IsFullUpdateRunning(System.Environment.MachineName, Module.PersonalWL))
            {
                throw new Exception("A full update is running");
            }
            
            #endregion

            _log.Info(">> AddToSlavePersonalWhitelist(List size [{0}])", pwlContract.AllPersonalWhitelist.Count);

            if (!CHelper.GetMasterServer().ConfigurationSync.IsPersonalWLBLEnabled)
            {
                _log.Info("Personal Whitelist is disabled...returning");
                _log.Info("<< AddToSlavePersonalWhitelist()");
                return;
            }

            // The comparison uses OldUpdateDate, the master's timestamp before the change, not the
            // new one. SmallerNew leads to a full download; Equal applies the change and adopts
            // NewUpdateDate; any other state applies the change and keeps the local timestamp.
            TimeStampState tmState = ControlLists.CHelper.GetTimeStampState(Module.PersonalWL, pwlContract.OldUpdateDate);

            if (tmState == TimeStampState.SmallerNew)
            {
                // Read again because a download may have begun since the check at entry. In both
                // cases the incoming list is not applied in this branch.
                if (!TrxMonitor.IsFullUpdateRunning(System.Environment.MachineName, Module.PersonalWL)) // are we doing a full update ?
                {
                    _log.Warn("Local timestamp is smaller then the old timestamp...forcing a full download.");
                    // The download runs on its own thread, so this call returns without waiting
                    // for it; InitializePersonalWhitelistDownload takes its own TrxMonitor slot
                    // before doing any work.
                    Thread td = new Thread(() => LogDownloadFailure(InitializePersonalWhitelistDownload));
                    td.Start();
                }

                _log.Info("<< AddToSlavePersonalWhitelist()");

                return;
            }

            #region Update Local DB

            _log.Info("Updating local database...");

            using (CPWL_DBHandler whtDB = new CDBFactory(SetupType.Master).GetPersonalWhitelistDB())
            {
                if (!whtDB.Init(CHelper.GetControlListDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");

                    _log.Info("<< AddToSlavePersonalWhitelist()");
                    return;
                }

                // A failure returns before the timestamp step, so the local timestamp stays at its
                // previous value.
                if (!whtDB.AddOrUpdate(pwlContract.AllPersonalWhitelist))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< AddToSlavePersonalWhitelist()");
                    return;
                }
            }

            _log.Info("Updating local database...SUCCESS");

            #endregion

            #region Update TimeStamp

            // Example: the local timestamp is T1 and the contract has Old = T1 and New = T2; the
            // list is stored and the local timestamp becomes T2.
            if (tmState == TimeStampState.Equal)
            {
                _log.Info("Updating local timestamp...");

                if (ControlLists.CHelper.UpdateLocalTimestamp(Module.PersonalWL, pwlContract.NewUpdateDate))
                {
                    _log.Info("Updating local timestamp...SUCCESS");
                }
                else
                {
                    _log.Error("Updating local timestamp...FAILED");
                }
            }

            #endregion

            _log.Info("<< AddToSlavePersonalWhitelist()");
        }

        /// <summary>
        /// Follows the same steps as AddToMasterPersonalWhitelist, but removes the listed entries
        /// locally and queues MultiNodeAction.Delete for the other hosts.
        /// </summary>
        public void DeleteFromMasterPersonalWhitelist(PWContract pwlContract)
        {
            _log.Info(">> DeleteFromMasterPersonalWhitelist(List size [{0}])", pwlContract.AllPersonalWhitelist.Count);

            if (!CHelper.GetMasterServer().ConfigurationSync.IsPersonalWLBLEnabled)
            {
                _log.Info("Personal Whitelist is disabled...returning");
                _log.Info("<< DeleteFromMasterPersonalWhitelist()");
                return;
            }

            var sender = pwlContract.SenderMachineName.ToLowerInvariant();
            var recepient = System.Environment.MachineName.ToLowerInvariant();

            #region Update TimeStamp

            pwlContract.OldUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.PersonalWL); // the current timestamp is OldUpdateDate since the NewUpdateDate is the initial timestamp

            #endregion

            if (!CHelper.IsServerNameEqualToMachineName(sender, recepient)) // this is a client
            {
                #region Update My Data

                using (CPWL_DBHandler whtDB = new CDBFactory(SetupType.Master).GetPersonalWhitelistDB())
                {
                    if (!whtDB.Init(CHelper.GetControlListDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    // On failure the method returns before the timestamp step and before queuing,
                    // so the other hosts do not receive the delete.
                    if (!whtDB.Delete(pwlContract.AllPersonalWhitelist))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }

                    _log.Info("Successfully deleted from local db");
                }

                TimeStampState tmState = ControlLists.CHelper.GetTimeStampState(Module.PersonalWL, pwlContract.NewUpdateDate);

                if (tmState == TimeStampState.SmallerNew)
                {
                    #region Update TimeStamp

                    _log.Info("Updating local timestamp...");

                    if (ControlLists.CHelper.UpdateLocalTimestamp(Module.PersonalWL, pwlContract.NewUpdateDate))
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                    {
                        _log.Error("Updating local timestamp...FAILED");
                    }

                    #endregion
                }

                #endregion
            }            

            foreach (var host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if ((!CHelper.IsServerNameEqualToMachineName(host.Server, recepient)) &&
                    (!CHelper.IsServerNameEqualToMachineName(host.Server, sender))) // do not send to sender
                {
                    _log.Info("Scheduling tx for [{0}]", host.Server);

                    // The same contract, with OldUpdateDate already replaced above, is queued for
                    // each remaining host.
                    CMultiNodeHandler.AddEntry(pwlContract, Module.PersonalWL, MultiNodeAction.Delete, host.Server, pwlContract.NewUpdateDate, pwlContract.OldUpdateDate);
                }
            }

            _log.Info("<< DeleteFromMasterPersonalWhitelist()");
        }

        /// <summary>
        /// Follows the same steps as AddToSlavePersonalWhitelist: it throws during a full download,
        /// starts a download on SmallerNew, and otherwise deletes locally and adopts NewUpdateDate
        /// only on Equal.
        /// </summary>
        public void DeleteFromSlavePersonalWhitelist(PWContract pwlContract)
        {
            #region Check if we are doing a full update

            if (TrxMonitor.IsFullUpdateRunning(System.Environment.MachineName, Module.PersonalWL))
            {
                throw new Exception("A full update is running");
            }

            #endregion

            _log.Info(">> DeleteFromSlavePersonalWhitelist(List size [{0}])", pwlContract.AllPersonalWhitelist.Count);

            if (!CHelper.GetMasterServer().ConfigurationSync.IsPersonalWLBLEnabled)
            {
                _log.Info("Personal Whitelist is disabled...returning");
                _log.Info("<< DeleteFromSlavePersonalWhitelist()");
                return;
            }

            // The decision is based on OldUpdateDate, as in the add path; a slave that missed an
            // earlier change falls into the full download branch.
            TimeStampState tmState = ControlLists.CHelper.GetTimeStampState(Module.PersonalWL, pwlContract.OldUpdateDate);

            if (tmState == TimeStampState.SmallerNew)
            {
                if (!TrxMonitor.IsFullUpdateRunning(System.Environment.MachineName, Module.PersonalWL)) // are we doing a full update ?
                {
                    _log.Warn("Local timestamp is smaller then the old timestamp...forcing a full download.");
                    Thread td = new Thread(() => LogDownloadFailure(InitializePersonalWhitelistDownload));
                    td.Start();
                }

                _log.Info("<< DeleteFromSlavePersonalWhitelist()");

                return;
            }

            #region Update Local DB

            _log.Info("Updating local database...");

            using (CPWL_DBHandler whtDB = new CDBFactory(SetupType.Master).GetPersonalWhitelistDB())
            {
                if (!whtDB.Init(CHelper.GetControlListDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");

                    _log.Info("<< DeleteFromSlavePersonalWhitelist()");
                    return;
                }

                if (!whtDB.Delete(pwlContract.AllPersonalWhitelist))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< DeleteFromSlavePersonalWhitelist()");
                    return;
                }
            }

            _log.Info("Updating local database...SUCCESS");

            #endregion

            #region Update TimeStamp

            // Deletes applied under a state other than Equal leave the local timestamp unchanged.
            if (tmState == TimeStampState.Equal)
            {
                _log.Info("Updating local timestamp...");

                if (ControlLists.CHelper.UpdateLocalTimestamp(Module.PersonalWL, pwlContract.NewUpdateDate))
                {
                    _log.Info("Updating local timestamp...SUCCESS");
                }
                else
                {
                    _log.Error("Updating local timestamp...FAILED");
                }
            }

            #endregion

            _log.Info("<< DeleteFromSlavePersonalWhitelist()");
        }
       
        /// <summary>
        /// Forwards a change of the enabled flag only; of the contract's data, only
        /// IsPersonalWhitelistEnabled is written to the database, while the whole contract is
        /// queued for the other hosts.
        /// </summary>
        public void UpdateToMasterPersonalWhitelist(PWContract pwlContract)
        {
            _log.Info(">> UpdateToMasterPersonalWhitelist()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsPersonalWLBLEnabled)
            {
                _log.Info("Personal Whitelist is disabled...returning");
                _log.Info("<< UpdateToMasterPersonalWhitelist()");
                return;
            }

            var sender = pwlContract.SenderMachineName.ToLowerInvariant();
            var recepient = System.Environment.MachineName.ToLowerInvariant();

            #region Update TimeStamp

            // As in the other master paths, OldUpdateDate becomes this node's timestamp before the
            // change, so slaves compare against it.
            pwlContract.OldUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.PersonalWL);

            #endregion

            if (!CHelper.IsServerNameEqualToMachineName(sender, recepient)) // this is a client
            {
                #region Update My Data

                using (CPWL_DBHandler whtDB = new CDBFactory(SetupType.Master).GetPersonalWhitelistDB())
                {
                    if (!whtDB.Init(CHelper.GetControlListDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    // Update receives only the boolean flag; the list entries are left as they
                    // are.
                    if (!whtDB.Update(pwlContract.IsPersonalWhitelistEnabled))
                    {
                        _log.Error("Failed to update database...returning");
                        return;
                    }

                    _log.Info("Successfully added to local db");
                }

                TimeStampState tmState = ControlLists.CHelper.GetTimeStampState(Module.PersonalWL, pwlContract.NewUpdateDate);

                if (tmState == TimeStampState.SmallerNew)
                {
                    #region Update TimeStamp

                    _log.Info("Updating local timestamp...");

                    if (ControlLists.CHelper.UpdateLocalTimestamp(Module.PersonalWL, pwlContract.NewUpdateDate))
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                    {
                        _log.Error("Updating local timestamp...FAILED");
                    }

                    #endregion
                }

                #endregion
            }   

            foreach (var host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if ((!CHelper.IsServerNameEqualToMachineName(host.Server, recepient)) &&
                    (!CHelper.IsServerNameEqualToMachineName(host.Server, sender))) // dnt send to self or sender
                {
                    _log.Info("Scheduling tx for [{0}]", host.Server);

                    // MultiNodeAction.Update selects the slave's update path on the receiving
                    // host.
                    CMultiNodeHandler.AddEntry(pwlContract, Module.PersonalWL, MultiNodeAction.Update, host.Server, pwlContract.NewUpdateDate, pwlContract.OldUpdateDate);
                }
            }
            _log.Info("<< UpdateToMasterPersonalWhitelist()");
        }

        /// <summary>
        /// Applies a forwarded change of the enabled flag. Unlike the add and delete slave paths,
        /// there is no IsFullUpdateRunning check, either on entry or before a download is started.
        /// </summary>
        public void UpdateToSlavePersonalWhitelist(PWContract pwlContract)
        {
            _log.Info(">> UpdateToSlavePersonalWhitelist()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsPersonalWLBLEnabled)
            {
                _log.Info("Personal whitelist synchronization is disabled...returning");
                _log.Info("<< UpdateToSlavePersonalWhitelist()");
                return;
            }

            // Same OldUpdateDate comparison as the other slave paths: SmallerNew triggers a
            // download, and only Equal adopts NewUpdateDate.
            TimeStampState tmState = ControlLists.CHelper.GetTimeStampState(Module.PersonalWL, pwlContract.OldUpdateDate);

            if (tmState == TimeStampState.SmallerNew)
            {
                _log.Warn("Local timestamp is smaller then the ops timestamp...forcing a full download.");

                _log.Info("<< UpdateToSlavePersonalWhitelist()");

                // The download is queued on the thread pool after the exit log line is written.
                // Whether it runs while another download is active is decided by the
                // BeginUpdateSlave check inside InitializePersonalWhitelistDownload.
                ThreadPool.QueueUserWorkItem(c => LogDownloadFailure(InitializePersonalWhitelistDownload));

                return;
            }

            #region Update Local DB

            _log.Info("Updating local database...");

            using (CPWL_DBHandler whtDB = new CDBFactory(SetupType.Master).GetPersonalWhitelistDB())
            {
                if (!whtDB.Init(CHelper.GetControlListDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");

                    _log.Info("<< UpdateToSlavePersonalWhitelist()");
                    return;
                }

                // Only the flag is stored; on failure the timestamp step is skipped.
                if (!whtDB.Update(pwlContract.IsPersonalWhitelistEnabled))
                {
                    _log.Error("Failed to update database with new list...returning");

                    _log.Info("<< UpdateToSlavePersonalWhitelist()");
                    return;
                }
            }

            _log.Info("Updating local database...SUCCESS");

            #endregion

            #region Update TimeStamp

            if (tmState == TimeStampState.Equal)
            {
                _log.Info("Updating local timestamp...");

                if (ControlLists.CHelper.UpdateLocalTimestamp(Module.PersonalWL, pwlContract.NewUpdateDate))
                {
                    _log.Info("Updating local timestamp...SUCCESS");
                }
                else
                {
                    _log.Error("Updating local timestamp...FAILED");
                }
            }

            #endregion

            _log.Info("<< UpdateToSlavePersonalWhitelist()");
        }

        #endregion

        #region Retrieve Functionality

        /// <summary>
        /// Copies the master's list into the local database page by page. The first page is always
        /// fetched to obtain the enabled flag, and timeStamp ends as the NewUpdateDate of the last
        /// page fetched.
        /// </summary>
        private static void RetrievePersonalWhitelist(ISynchronizedConfiguration clientChannel, ChunkSize chunkSize, int size, ref DateTime timeStamp)
        {
            
            _log.Info("Retrieving personal whitelist...");

            using (CPWL_DBHandler whtDB = new CDBFactory(SetupType.Master).GetPersonalWhitelistDB())
            {
                try
                {
                    whtDB.Init(CHelper.GetControlListDBPath());
                    PWContract pwl = clientChannel.GetPersonalWhitelistFromMaster(chunkSize);
                    // The flag is stored even when size is 0, so an empty master list still
                    // carries over the enabled state.
                    whtDB.Update(pwl.IsPersonalWhitelistEnabled); // status is equal in any case

                    // When size is 0, no entries are stored and timeStamp keeps the value it was
                    // passed.
                    if (size > 0)
                    {
                        whtDB.AddOrUpdate(pwl.AllPersonalWhitelist);
                        timeStamp = pwl.NewUpdateDate;

                        // Page 1 has already been stored, so the loop starts from the next page.
                        chunkSize.PageNumber += 1;

                        // Fetching continues while the first row of the next page, (PageNumber -
                        // 1) * PageSize, is below size. Example: size 250 and PageSize 100 fetch
                        // page 1, then page 2 (100 < 250) and page 3 (200 < 250), and stop at page
                        // 4 (300 is not below 250).
                        while ((chunkSize.PageNumber - 1) * chunkSize.PageSize < size)
                        {
                            pwl = clientChannel.GetPersonalWhitelistFromMaster(chunkSize);
                            whtDB.AddOrUpdate(pwl.AllPersonalWhitelist);
                            timeStamp = pwl.NewUpdateDate;

                            chunkSize.PageNumber += 1;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("A problem occurred while getting the configuration for Autowhitelist. Ex: {0}", ex);
                    // The rethrow lets InitializePersonalWhitelistDownload catch the failure, so
                    // the local timestamp is not updated after a partial copy.
                    throw;
                }
            }

            _log.Info("Retrieving personal whitelist...SUCCESS");
        }

        /// <summary>
        /// Replaces the local whitelist state with the master's through a full paged download, then
        /// sets the local timestamp to the one the master reported.
        /// </summary>
        public void InitializePersonalWhitelistDownload()
        {
            _log.Info(">> InitializePersonalWhitelistDownload()");


            if (!CHelper.GetMasterServer().ConfigurationSync.IsPersonalWLBLEnabled)
            {
                _log.Info("Personal Whitelist is disabled...returning");
                _log.Info("<< InitializePersonalWhitelistDownload()");
                return;
            }

            // The call returns only when BeginUpdateSlave fails and FirstTimeSyncReady is set. If
            // FirstTimeSyncReady is false, the download goes ahead even though BeginUpdateSlave
            // returned false.
            if (!TrxMonitor.BeginUpdateSlave(System.Environment.MachineName, Module.PersonalWL) && TrxMonitor.FirstTimeSyncReady)
            {
                _log.Info("Another full update is running...returning");
                _log.Info("<< InitializePersonalWhitelistDownload()");
                return;
            }
            
            CentralizationObj master = CHelper.GetMasterServer();

            int remotePort;
            if (!Int32.TryParse(master.MultiNodeSetup.RemotePort, out remotePort))
            {
                _log.Error("Can not convert remote port to integer.");
                // The slot is released here because this return skips the EndUpdateSlave call at
                // the end of the method.
                TrxMonitor.EndUpdateSlave(System.Environment.MachineName, Module.PersonalWL);
                return;
            }

            _log.Info("Connecting to master server...");
            ChannelFactory<ISynchronizedConfiguration> channelFactory = CHelper.BuildChannelFactory(master.MultiNodeSetup.MasterServer, remotePort);

            try
            {
                using (var channel = channelFactory.GetClientChannel())
                {
                    ISynchronizedConfiguration clientChannel = channel.Channel;

                    // The size read here drives the paging in RetrievePersonalWhitelist. timeStamp
                    // starts at DateTime.MinValue and is overwritten only when entries are
                    // fetched.
                    int size = clientChannel.GetPersonalWhitelistSizeFromMaster();
                    DateTime timeStamp = DateTime.MinValue;
                    // Paging starts at page 1, with the page size taken from Cfg.BatchSize.
                    ChunkSize chunkSize = new ChunkSize { PageNumber = 1, PageSize = Cfg.BatchSize };

                    RetrievePersonalWhitelist(clientChannel, chunkSize, size, ref timeStamp);

                    #region Update TimeStamp

                    _log.Info("Updating local timestamp...");

                    // Runs only after RetrievePersonalWhitelist returns normally. When the master
                    // reported size 0, the value written is DateTime.MinValue.
                    if (ControlLists.CHelper.UpdateLocalTimestamp(Module.PersonalWL, timeStamp))
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                    {
                        _log.Error("Updating local timestamp...FAILED");
                    }

                    #endregion

                    _log.Info("<< InitializePersonalWhitelistDownload()");
                }
            }
            catch (CommunicationException ce)
            {
                // Both catch blocks log and swallow the exception, so the timestamp update is
                // skipped and execution still reaches EndUpdateSlave.
                _log.Error("InitializePersonalWhitelistDownload failed due to communication error: {0}", ce);
            }
            catch (Exception ex)
            {
                _log.Error("InitializePersonalWhitelistDownload failed: {0}", ex);
            }

            // Reached after success or after any caught exception, so the TrxMonitor slot taken at
            // the start is released on both paths.
            TrxMonitor.EndUpdateSlave(System.Environment.MachineName, Module.PersonalWL);
        }

        #endregion
    }
}
