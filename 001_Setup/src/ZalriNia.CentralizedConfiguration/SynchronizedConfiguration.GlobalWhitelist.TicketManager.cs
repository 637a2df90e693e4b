/*
 * Keeps a global whitelist and a set of ticket certificates in step between a master server and
 * its other hosts, over WCF. Master-side methods apply an incoming change locally unless the
 * sender is this machine. They stamp the contract's OldUpdateDate with this machine's current
 * timestamp, then pass the change to every host except this one and the sender. Whitelist changes
 * go out as queued CMultiNodeHandler entries; certificates go out as direct WCF calls. Slave-side
 * methods compare that OldUpdateDate with their own timestamp. When the local one is TooOld, they
 * start a full download instead of applying the delta. SendTicketManagerToMaster is the slave's
 * push of unsynched certificates, bracketed by TrxMonitor Begin/EndUpdateSlave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Threading;
using ZalriNia.ControlLists;
using ZalriNia.Logger;
using ZalriNia.Utilities.WCF;
using MEC.Configuration.Base;

using MEC.ConfigurationServices;
using CTicketManagerHandler = ZalriNia.ControlLists.TicketManager.CTicketManagerHandler;
using ControlListsHelper = ZalriNia.ControlLists.CHelper;

namespace ZalriNia.CentralizedConfiguration
{
    public partial class SynchronizedConfiguration : ISynchronizedConfiguration
    {
        public void SendTicketManagerToMaster()
        {
            _log.Info(">> SendTicketManagerToMaster()");
            // Returns early only when BeginUpdateSlave refuses and the first-time sync is already
            // ready. A refusal before the first sync is ready still goes ahead. This return sits
            // outside the try, so EndUpdateSlave runs only on paths that enter the try block.
            if (TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.TicketManager) == false &&
                TrxMonitor.FirstTimeSyncReady)
            {
                _log.Info("Another full update is running...returning");
                _log.Info("<< SendTicketManagerToMaster()");
                return;
            }
            // The finally releases the TrxMonitor slot even when finding the master, building the
            // factory or opening the channel throws. Those exceptions are outside the inner catch,
            // so they still leave the method.
            try
            {
            CentralizationObj m = CHelper.GetMasterServer();

            _log.Info("Connecting to master server...");
            // The port goes through Convert.ToInt32. A value it cannot convert throws here, after
            // the slot is taken but inside the try, so EndUpdateSlave still runs.
            ChannelFactory<ISynchronizedConfiguration> factory = CHelper.BuildChannelFactory(
                m.MultiNodeSetup.MasterServer, Convert.ToInt32(m.MultiNodeSetup.RemotePort));

            using (WcfClientChannel<ISynchronizedConfiguration> wcf = factory.GetClientChannel())
            {
                ISynchronizedConfiguration iSync = wcf.Channel;
                String ticketPath = CHelper.GetTicketManagerPath();
                // Each ID names two files under the ticket path: ID "abc" reads ticketPath\abc.bin
                // as the certificate and ticketPath\abc.prp as its properties.
                List<String> certificates = ControlListsHelper.GetUnsynchedCertificateIDs();
                _log.Info("Synching [{0}] ticketing certs", certificates.Count);
                // One try wraps the whole loop, so the first failed read or call ends this pass.
                // The certificates after it are not sent in this call.
                try
                {
                    for (int i = 0; i < certificates.Count; i++)
                    {
                        _log.Info("Cert ID: {0}", certificates[i]);
                        TMContract tmContract = new TMContract
                                                    {
                                                        CertificateID = certificates[i],
                                                        Certificate = ControlListsHelper.ReadBinaryFile(Path.Combine(ticketPath, certificates[i] + ".bin")),
                                                        Properties = ControlListsHelper.GetTicketManagerProperties(Path.Combine(ticketPath, certificates[i] + ".prp"))
                                                    };
                        // On the master this call reaches AddToMasterTicketManager, which stores
                        // the files and forwards them to the remaining hosts.
                        iSync.AddToMasterTicketManager(tmContract);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Error while sending ticket manager to master. Error Message: {0}", ex.Message);
                    _log.Error("Full Error Details: {0}", ex.ToString());
                }
                _log.Info("<< SendTicketManagerToMaster()");
            }
            }
            finally
            {
                TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.TicketManager);
            }
        }

        #region GWL

        /// <summary>
        /// Shared body of AddToMasterGlobalWhitelist and DeleteFromMasterGlobalWhitelist.
        /// methodName only feeds the exit log lines. isAdd picks both the database operation
        /// (AddOrUpdate or Delete) and the queued action (Add or Delete).
        /// </summary>
        private static void AddOrDeleteMasterGlobalWhitelist(GWContract gwlContract, string methodName, bool isAdd)
        {
            // check whether global whitelist is enabled

            if (CHelper.GetMasterServer().ConfigurationSync.IsGlobalWLEnabled == false)
            {
                _log.Info("Global Whitelist is disabled...returning");
                _log.Info(string.Format("<< {0}()", methodName));
                return;
            }

            // check whether they are the same servers, if so there is no need to redo everything since we are the master

            string senderServerName = gwlContract.SenderMachineName.ToLowerInvariant();
            string currentServerName = Environment.MachineName.ToLowerInvariant();

            // OldUpdateDate is replaced with this master's timestamp before the change is stored.
            // Every queued entry therefore carries the pre-change stamp, and each slave checks it
            // against its own timestamp in AddOrDeleteSlaveGlobalWhitelist.
            gwlContract.OldUpdateDate = ControlListsHelper.GetCurrentTimeStamp(Module.Spam);

            // When the sender is this machine, the database write and timestamp step are skipped,
            // but the change is still queued for the other hosts below.
            if (CHelper.IsServerNameEqualToMachineName(senderServerName, currentServerName) == false)
            {
                // add/delete to master db

                using (var dbHandler = new CDBFactory(SetupType.Master).GetGlobalWhitelistDB())
                {
                    // A failed Init or write returns before the host loop, so no host is sent a
                    // change this master could not store.
                    if (dbHandler.Init(CHelper.GetControlListDBPath()) == false)
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    // && binds tighter than ||, so this reads (isAdd and AddOrUpdate failed) or
                    // (not isAdd and Delete failed). Short-circuiting means only the chosen
                    // operation runs.
                    if (isAdd && dbHandler.AddOrUpdate(gwlContract.AllGlobalWhitelist) == false ||
                        isAdd == false && dbHandler.Delete(gwlContract.AllGlobalWhitelist) == false)
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }

                    String logMessage = isAdd ? "Successfully added to local db" : "Successfully deleted from local db";
                    _log.Info(logMessage);
                }

                // Runs only after a successful local write, and passes the contract's
                // NewUpdateDate along with TooOld.
                LogUpdateTimeStamp(TimeStampState.TooOld, Module.Spam, gwlContract.NewUpdateDate);
            }

            // add to transaction cache - take into account the local server as well
            // the reason for this is we could be running off the local database (an option);
            // should the user choose to use the internal database but have another computer 
            // managing the list, the local database would run into sync issues. To remedy that
            // the master will act as a slave as well

            foreach (CentralizationHost host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                // check whether they are the same servers, if so there is no need to redo everything since we are the master

                if (CHelper.IsServerNameEqualToMachineName(host.Server, currentServerName) == false &&
                    CHelper.IsServerNameEqualToMachineName(host.Server, senderServerName) == false)
                {
                    // Both this machine and the sender are skipped. With hosts A, B and C, when
                    // master A gets a change from B, only C gets an entry, so the change is not
                    // echoed back to B.
                    _log.Info("Scheduling tx for [{0}]", host.Server);
                    // put into cache
                    MultiNodeAction multiNodeAction = isAdd ? MultiNodeAction.Add : MultiNodeAction.Delete;

                    // The entry carries both stamps: NewUpdateDate from the sender and the
                    // OldUpdateDate set above.
                    CMultiNodeHandler.AddEntry(gwlContract, Module.Spam, multiNodeAction,
                        host.Server, gwlContract.NewUpdateDate, gwlContract.OldUpdateDate);
                }
            }

            _log.Info(string.Format("<< {0}()", methodName));
        }

        /// <summary>
        /// Returns 0 both when the whitelist is disabled and when Init fails. A caller sees the
        /// same value as for an empty list.
        /// </summary>
        public int GetGlobalWhitelistSizeFromMaster()
        {
            _log.Info(">> GetGlobalWhitelistSizeFromMaster()");

            // check whether global whitelist is enabled

            if (CHelper.GetMasterServer().ConfigurationSync.IsGlobalWLEnabled == false)
            {
                _log.Info("Global Whitelist is disabled...returning");
                _log.Info("<< GetGlobalWhitelistSizeFromMaster()");
                return 0;
            }

            int gwlTotal = 0;

            using (var dbHandler = new CDBFactory(SetupType.Master).GetGlobalWhitelistDB())
            {
                if (dbHandler.Init(CHelper.GetControlListDBPath()))
                {
                    gwlTotal = dbHandler.GetGlobalWhitelistTotal();
                }
            }

            _log.Info("Global Whitelist Size [{0}]", gwlTotal);
            _log.Info("<< GetGlobalWhitelistSizeFromMaster()");

            return gwlTotal;
        }

        /// <summary>
        /// Serves one page of the whitelist for a full download. The enabled check is not made
        /// here, and the page comes straight from the database.
        /// </summary>
        public GWContract GetGlobalWhitelistFromMaster(ChunkSize chunkSize)
        {
            ArgumentIsNotNull(chunkSize, "chunkSize");

            _log.Info(">> GetWhitelistInChunks");
            _log.Info("Requesting Page [{0}]", chunkSize.PageNumber);
            _log.Info("Page Size [{0}]", chunkSize.PageSize);

            // NewUpdateDate is taken before the page is read, so it is the master's stamp at the
            // time of the request.
            var gwlContract = new GWContract
                                  {
                                      NewUpdateDate = ControlListsHelper.GetCurrentTimeStamp(Module.Spam)
                                  };

            using (var dbHandler = new CDBFactory(SetupType.Master).GetGlobalWhitelistDB())
            {
                dbHandler.Init(CHelper.GetControlListDBPath());
                gwlContract.AllGlobalWhitelist = dbHandler.GetGlobalWhitelist(chunkSize.PageNumber, chunkSize.PageSize);
                gwlContract.IsGlobalWhitelistEnabled = dbHandler.GetIsGlobalWhitelistEnabled();
            }
            _log.Info("<< GetWhitelistInChunks");
            return gwlContract;
        }

        /// <summary>
        /// AllGlobalWhitelist must be non-null here, because its Count is read for the log before
        /// any work is done.
        /// </summary>
        public void AddToMasterGlobalWhitelist(GWContract gwlContract)
        {
            ArgumentIsNotNull(gwlContract, "gwlContract");

            _log.Info(">> AddToMasterGlobalWhitelist(List size [{0}], TimeStamp [{1}])", gwlContract.AllGlobalWhitelist.Count,
                      gwlContract.NewUpdateDate.ToString("dd/MM/yyyy HH:mm:ss.fff"));

            AddOrDeleteMasterGlobalWhitelist(gwlContract, "AddToMasterGlobalWhitelist", true);
        }

        /// <summary>
        /// The null check and the full-update guard for this entry point are both inside
        /// AddOrDeleteSlaveGlobalWhitelist.
        /// </summary>
        public void AddToSlaveGlobalWhitelist(GWContract gwlContract)
        {
            AddOrDeleteSlaveGlobalWhitelist(gwlContract, "AddToSlaveGlobalWhitelist", true);
        }

        public void DeleteFromMasterGlobalWhitelist(GWContract gwlContract)
        {
            ArgumentIsNotNull(gwlContract, "gwlContract");

            _log.Info(">> DeleteFromMasterGlobalWhitelist(List size [{0}])", gwlContract.AllGlobalWhitelist.Count);

            AddOrDeleteMasterGlobalWhitelist(gwlContract, "DeleteFromMasterGlobalWhitelist", false);
        }

        public void DeleteFromSlaveGlobalWhitelist(GWContract gwlContract)
        {
            AddOrDeleteSlaveGlobalWhitelist(gwlContract, "DeleteFromSlaveGlobalWhitelist", false);
        }

        /// <summary>
        /// Follows the same path as AddOrDeleteMasterGlobalWhitelist, but stores only the enabled
        /// flag and queues a CloudUpdate action instead of Add or Delete.
        /// </summary>
        public void UpdateToMasterGlobalWhitelist(GWContract gwlContract)
        {
            ArgumentIsNotNull(gwlContract, "gwlContract");

            _log.Info(">> UpdateToMasterGlobalWhitelist()");

            // check whether global whitelist is enabled

            if (CHelper.GetMasterServer().ConfigurationSync.IsGlobalWLEnabled == false)
            {
                _log.Info("Global Whitelist is disabled...returning");
                _log.Info("<< UpdateToMasterGlobalWhitelist()");
                return;
            }

            // check whether they are the same servers, if so there is no need to redo everything since we are the master

            string senderServerName = gwlContract.SenderMachineName.ToLowerInvariant();
            string currentServerName = Environment.MachineName.ToLowerInvariant();

            gwlContract.OldUpdateDate = ControlListsHelper.GetCurrentTimeStamp(Module.Spam);

            if (CHelper.IsServerNameEqualToMachineName(senderServerName, currentServerName) == false)
            {
                // add/delete to master db

                using (var dbHandler = new CDBFactory(SetupType.Master).GetGlobalWhitelistDB())
                {
                    if (dbHandler.Init(CHelper.GetControlListDBPath()) == false)
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    // Update takes only IsGlobalWhitelistEnabled; the list contents in the
                    // contract are not written.
                    if (dbHandler.Update(gwlContract.IsGlobalWhitelistEnabled) == false)
                    {
                        _log.Error("Failed to update database...returning");
                        return;
                    }

                    _log.Info("Successfully added to local db");
                }

                LogUpdateTimeStamp(TimeStampState.TooOld, Module.Spam, gwlContract.NewUpdateDate);
            }

            // add to transaction cache - take into account the local server as well
            // the reason for this is we could be running off the local database (an option);
            // should the user choose to use the internal database but have another computer 
            // managing the list, the local database would run into sync issues. To remedy that
            // the master will act as a slave as well

            foreach (CentralizationHost host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                // check whether they are the same servers, if so there is no need to redo everything since we are the master

                if (CHelper.IsServerNameEqualToMachineName(host.Server, currentServerName) == false &&
                    CHelper.IsServerNameEqualToMachineName(host.Server, senderServerName) == false)
                {
                    // Same host filter as the add/delete path: this machine and the sender get no
                    // entry.
                    _log.Info("Scheduling tx for [{0}]", host.Server);
                    // put into cache
                    CMultiNodeHandler.AddEntry(gwlContract, Module.Spam, MultiNodeAction.CloudUpdate,
                        host.Server, gwlContract.NewUpdateDate, gwlContract.OldUpdateDate);
                }
            }

            _log.Info("<< UpdateToMasterGlobalWhitelist()");
        }

        public void UpdateToSlaveGlobalWhitelist(GWContract gwlContract)
        {
            ArgumentIsNotNull(gwlContract, "gwlContract");

            _log.Info(">> UpdateToSlaveGlobalWhitelist()");

            // check whether global whitelist is enabled

            if (CHelper.GetMasterServer().ConfigurationSync.IsGlobalWLEnabled == false)
            {
                _log.Info("Global Whitelist synchronization is disabled...returning");
                _log.Info("<< UpdateToSlaveGlobalWhitelist()");
                return;
            }

            // Compares the local Spam timestamp with the master's pre-change stamp carried in
            // OldUpdateDate.
            TimeStampState tstate = ControlListsHelper.GetTimeStampState(Module.Spam, gwlContract.OldUpdateDate);

            if (tstate == TimeStampState.TooOld)
            {
                _log.Warn("Local timestamp is smaller then the ops timestamp...forcing a full download.");
                _log.Info("<< UpdateToSlaveGlobalWhitelist()");
                // Queued on the thread pool so this call returns at once without applying the
                // flag. Unlike the add/delete path, no IsFullUpdateRunning check comes first.
                ThreadPool.QueueUserWorkItem(c => LogDownloadFailure(InitializeGlobalWhitelistDownload));
                return;
            }

            _log.Info("Updating local database...");

            using (var dbHandler = new CDBFactory(SetupType.Master).GetGlobalWhitelistDB())
            {
                if (dbHandler.Init(CHelper.GetControlListDBPath()) == false)
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< UpdateToSlaveGlobalWhitelist()");
                    return;
                }

                // Only the enabled flag is written; a failure returns before the local timestamp
                // is touched.
                if (dbHandler.Update(gwlContract.IsGlobalWhitelistEnabled) == false)
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< UpdateToSlaveGlobalWhitelist()");
                    return;
                }
            }
            _log.Info("Updating local database...SUCCESS");

            LogUpdateTimeStamp(tstate, TimeStampState.OlderThanServer, Module.Spam, gwlContract.NewUpdateDate);


            _log.Info("<< UpdateToSlaveGlobalWhitelist()");
        }

        /// <summary>
        /// Applies a master's add or delete on this host. It refuses while a full update runs. It
        /// falls back to a full download when the local timestamp is TooOld against the contract's
        /// OldUpdateDate. Otherwise it writes the delta and updates the timestamp.
        /// </summary>
        private void AddOrDeleteSlaveGlobalWhitelist(GWContract gwlContract, string methodName, bool isAdd)
        {
            ArgumentIsNotNull(gwlContract, "gwlContract");

            // The exception ends the incoming call while a full update is running, so a delta is
            // never written while a full download is also writing.
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.Spam))
            {
                throw new InvalidOperationException("A full update is running");
            }

            _log.Info(string.Format(">> {0}(List size [{1}])", methodName, gwlContract.AllGlobalWhitelist.Count));

            // check whether global whitelist is enabled

            if (CHelper.GetMasterServer().ConfigurationSync.IsGlobalWLEnabled == false)
            {
                _log.Info("Global Whitelist is disabled...returning");
                _log.Info(string.Format("<< {0}()", methodName));
                return;
            }

            TimeStampState tstate = ControlListsHelper.GetTimeStampState(Module.Spam, gwlContract.OldUpdateDate);

            // When the local state is TooOld, the delta is not applied. Only a full download, if
            // none is running, is started.
            if (tstate == TimeStampState.TooOld)
            {
                // Check whether the slave is running a full update, if so
                // don't run a second full update. There's no need to do it twice
                if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.Spam) == false)
                {
                    _log.Warn("Local timestamp is smaller then the old timestamp...forcing a full download.");
                    // A dedicated thread lets this call return at once; LogDownloadFailure wraps
                    // the download call.
                    var downloadThread = new Thread(() => LogDownloadFailure(InitializeGlobalWhitelistDownload));
                    downloadThread.Start();
                }

                _log.Info(string.Format("<< {0}()", methodName));
                return;
            }

            _log.Info("Updating local database...");

            using (var dbHandler = new CDBFactory(SetupType.Master).GetGlobalWhitelistDB())
            {
                if (dbHandler.Init(CHelper.GetControlListDBPath()) == false)
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info(string.Format("<< {0}()", methodName));
                    return;
                }

                bool isSaved;

                // isAdd picks AddOrUpdate or Delete over the same list.
                if (isAdd)
                {
                    isSaved = dbHandler.AddOrUpdate(gwlContract.AllGlobalWhitelist);
                }
                else
                {
                    isSaved = dbHandler.Delete(gwlContract.AllGlobalWhitelist);
                }

                // On a failed write the timestamp is left alone, so the next delta is judged
                // against the old stamp.
                if (isSaved == false)
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info(string.Format("<< {0}()", methodName));
                    return;
                }
            }

            _log.Info("Updating local database...SUCCESS");

            // Reached only after a successful write, and passes the master's NewUpdateDate.
            LogUpdateTimeStamp(tstate, TimeStampState.OlderThanServer, Module.Spam, gwlContract.NewUpdateDate);

            _log.Info(string.Format("<< {0}()", methodName));
        }

        #endregion

        #region Ticket Manager

        /// <summary>
        /// Throws InvalidOperationException with the argument name as its message. For a value-type
        /// T the null comparison is always false, so it never throws.
        /// </summary>
        private static void ArgumentIsNotNull<T>(T argumentValue, string argumentName)
        {
            if (argumentValue == null)
            {
                throw new InvalidOperationException(argumentName);
            }
        }

        /// <summary>
        /// Forwards one certificate to every host except this machine and the sender. Returns true
        /// only when every call made succeeds. One failure sets the result to false but does not
        /// stop the loop, and with no other hosts the result is true.
        /// </summary>
        private static bool SendUpdates(TMContract tmContract,
            String currentMachineName,
            String senderMachineName)
        {
            bool returnValue = true;

            foreach (var host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                // safeguard against infinite loops
                if (CHelper.IsServerNameEqualToMachineName(host.Server, currentMachineName) == false &&
                    CHelper.IsServerNameEqualToMachineName(host.Server, senderMachineName) == false)
                {
                    _log.Info("Sending update to [{0}]", host.Server);
                    _log.Info("HostURL: {0}", host.URL);
                    _log.Info("Port: {0}", host.ConfigurationPort);
                    try
                    {
                        // The same Certificate stream object is sent to each host, so it is
                        // rewound first. Without this, every host after the first would get the
                        // stream at its end position.
                        tmContract.Certificate.Seek(0, SeekOrigin.Begin);

                        // The channel uses host.Server and ConfigurationPort; host.URL is only
                        // logged.
                        ChannelFactory<ISynchronizedConfiguration> factory = CHelper.BuildChannelFactory(host.Server,
                                                                                                         Convert.ToInt32(host.ConfigurationPort));

                        using (var wcf = factory.GetClientChannel())
                        {
                            wcf.Channel.AddToSlaveTicketManager(tmContract);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Error while trying to send update to client [{0}]", host.Server);
                        _log.Error("Error Message: [{0}]", ex.Message);
                        _log.Error("Full Error Details: {0}", ex.ToString());
                        returnValue = false;
                    }
                }
        }
        return returnValue;
        }

        /// <summary>
        /// Returns the ticket manager total
        /// </summary>
        public int GetTicketManagerSizeFromMaster()
        {
            _log.Info(">> GetTicketManagerSizeFromMaster()");

            // Counts all certificate IDs; the unsynched/synched mark plays no part in this total.
            int totalTicketCount = ControlListsHelper.GetNumberOfAllCertificateIDs();

            _log.Info("Ticket Manager Size [{0}]", totalTicketCount);
            _log.Info("<< GetTicketManagerSizeFromMaster()");

            return totalTicketCount;
        }

        /// <summary>
        /// Returns the ticket manager files
        /// </summary>
        public TMContract GetTicketManagerFromMaster(ChunkSize chunkSize)
        {
            ArgumentIsNotNull(chunkSize, "chunkSize");

            _log.Info(">> GetTicketManagerFromMaster");
            _log.Info("Requesting Page [{0}]", chunkSize.PageNumber);
            _log.Info("Page Size [{0}]", chunkSize.PageSize);

            var tmHandler = new CTicketManagerHandler(CHelper.GetTicketManagerPath());
            // Pages come from the ticket directory itself. Each call builds a fresh handler on the
            // current ticket path.
            var tmContract = tmHandler.GetTicketManager(chunkSize.PageNumber, chunkSize.PageSize);

            // Unlike the whitelist page, the stamp here is taken after the page is read.
            tmContract.NewUpdateDate = ControlListsHelper.GetCurrentTimeStamp(Module.TicketManager);

            _log.Info("<< GetTicketManagerFromMaster");
            return tmContract;
        }

        public void AddToMasterTicketManager(TMContract tmContract)
        {
            ArgumentIsNotNull(tmContract, "tmContract");

            _log.Info(">> AddToMasterTicketManager()");

            string senderServerName = tmContract.SenderMachineName.ToLowerInvariant();
            string currentServerName = Environment.MachineName.ToLowerInvariant();

            // OldUpdateDate becomes this master's stamp before the add. Slaves compare it with
            // their own stamp in AddToSlaveTicketManager.
            tmContract.OldUpdateDate = ControlListsHelper.GetCurrentTimeStamp(Module.TicketManager);
            // check whether they are the same servers, if so there is no need to redo everything since we are the master

            if (CHelper.IsServerNameEqualToMachineName(senderServerName, currentServerName) == false)
            {
                var tmHandler = new CTicketManagerHandler(CHelper.GetTicketManagerPath());

                if (tmHandler.AddTicketManager(tmContract.CertificateID,
                    tmContract.Certificate,
                    tmContract.Properties) == false)
                {
                    _log.Error("Failed to add new ticket...returning");
                    // A failed add returns before forwarding, so no host receives a certificate
                    // the master could not store.
                    return;
                }

                // Checks the local stamp against the sender's NewUpdateDate. If the local stamp is
                // TooOld, it is moved up to the sender's stamp; other states leave it alone.
                TimeStampState tState = ControlListsHelper.GetTimeStampState(Module.TicketManager, tmContract.NewUpdateDate);

                if (tState == TimeStampState.TooOld)
                {
                    _log.Info("Updating local timestamp...");
                    if (ControlListsHelper.UpdateLocalTimestamp(Module.TicketManager, tmContract.NewUpdateDate))
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                    {
                        _log.Error("Updating local timestamp...FAILED");
                    }
                }
            }

            // Certificate is replaced by the file now on disk, for ID "X" ticketPath\X.bin. The
            // forwarded copy is therefore the master's own, also when the sender was this machine.
            tmContract.Certificate = ControlListsHelper.ReadBinaryFile(Path.Combine(CHelper.GetTicketManagerPath(), String.Format("{0}.bin", tmContract.CertificateID)));
            // The certificate is marked synched only when every targeted host accepted it; after
            // any failure it is left unmarked.
            if (SendUpdates(tmContract, currentServerName, senderServerName))
            {
                _log.Info("Certificate synced with all slaves...setting certificate to synced = true");
                CHelper.SetSynchedCertificates(tmContract.CertificateID);
            }
            else
            {
                _log.Warn("Certificate not synced with all slaves...setting certificate to synced = false");
            }

            _log.Info("<< AddToMasterTicketManager()");
        }

        /// <summary>
        /// Stores one certificate pushed by the master. It refuses while a full update runs and
        /// falls back to a full download when the local stamp is TooOld. Otherwise it saves and
        /// marks the certificate and may move the timestamp up.
        /// </summary>
        public void AddToSlaveTicketManager(TMContract tmContract)
        {
            ArgumentIsNotNull(tmContract, "tmContract");

            // As in the whitelist slave path, the exception ends the call while a full download is
            // writing the same files.
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.TicketManager))
            {
                throw new InvalidOperationException("A full update is running");
            }

            _log.Info(">> AddToSlaveTicketManager()");

            TimeStampState tState = ControlListsHelper.GetTimeStampState(Module.TicketManager, tmContract.OldUpdateDate);

            // No IsFullUpdateRunning re-check is made here before the download thread starts, and
            // the certificate in this call is not saved.
            if (tState == TimeStampState.TooOld)
            {
                _log.Warn("Local timestamp is smaller then the old timestamp...forcing a full download.");
                _log.Info("<< AddToSlaveTicketManager()");
                var downloadThread = new Thread(() => LogDownloadFailure(InitializeTicketManagerDownload));
                downloadThread.Start();
                return;
            }

            _log.Info("Updating local database...");

            var tmHandler = new CTicketManagerHandler(CHelper.GetTicketManagerPath());

            if (tmHandler.AddTicketManager(tmContract.CertificateID,
                tmContract.Certificate,
                tmContract.Properties) == false)
            {
                _log.Error("Failed to save new certificate...returning");
                _log.Info("<< AddToSlaveTicketManager()");
                return;
            }

            // Marked synched on this host as soon as the files are saved, before the timestamp
            // step.
            CHelper.SetSynchedCertificates(tmContract.CertificateID);
            _log.Info("Updating local database...SUCCESS");

            // The local stamp moves to the master's NewUpdateDate only for OlderThanServer; any
            // other non-TooOld state keeps it unchanged.
            if (tState == TimeStampState.OlderThanServer)
            {
                _log.Info("Updating local timestamp...");
                if (ControlListsHelper.UpdateLocalTimestamp(Module.TicketManager, tmContract.NewUpdateDate))
                {
                    _log.Info("Updating local timestamp...SUCCESS");
                }
                else
                {
                    _log.Error("Updating local timestamp...FAILED");
                }
            }

            _log.Info("<< AddToSlaveTicketManager()");
        }

        #endregion
    }
}
