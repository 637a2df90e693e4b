/*
 * Synchronizes two configuration lists, local domains and SMTP users, between a master node and
 * the other nodes of a multi-node setup over a WCF service contract. A node pulls a full copy by
 * asking the master for a count and then fetching 1-based pages of Cfg.BatchSize, or pushes its
 * own copy to the master in pages of the same size. On the master, the Add and Delete entry points
 * apply a received batch to the local database unless this machine sent it. They move the module
 * timestamp forward only when the batch's stamp is newer, then relay the batch to other hosts.
 * SMTP user sync runs only in SMTP mode and calls CsForceRefresh after database writes.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.ServiceModel;
using ZalriNia.ControlLists;
using ZalriNia.ControlLists.LocalDomain;
using ZalriNia.ControlLists.SmtpUser;
using ZalriNia.Logger;
using ZalriNia.Utilities;
using MEC.Configuration.Base;


using ZalriNia.Utilities.WCF;

namespace ZalriNia.CentralizedConfiguration
{
    public partial class SynchronizedConfiguration : ISynchronizedConfiguration
    {
        #region LocalDomain

        /// <summary>
        /// Pulls the entire local domain list from the master into this node's config database page
        /// by page, then stores the last page's timestamp as the local one.
        /// </summary>
        public void InitializeLocalDomainDownload()
        {
            _log.Info(">> InitializeLocalDomainDownload()");

            var cObj = CHelper.GetMasterServer();

            _log.Info("Connecting to master server...");
            // The master is reached on its RemotePort from the multi-node setup; the using block
            // disposes the client channel when the sync ends or throws.
            var clientChannelFactory = CHelper.BuildChannelFactory(cObj.MultiNodeSetup.MasterServer, Convert.ToInt32(cObj.MultiNodeSetup.RemotePort));
            using (var client = clientChannelFactory.GetClientChannel())
            {
                var channel = client.Channel;
                // The master's total decides how many pages are requested; it is read once, before
                // any page is fetched.
                var size = channel.GetLocalDomainSizeFromMaster();
                // Stays the default DateTime if the master reports zero entries, because the loop
                // then never runs and this default is what gets stored as the local timestamp.
                var newTimestamp = new DateTime();
                var cs = new ChunkSize
                {
                    PageNumber = 1,
                    PageSize = Cfg.BatchSize
                };
                _log.Info("Retrieving local domain...");
                using (var handler = new CDBFactory(SetupType.WebAPI).GetLocalDomainDB())
                {
                    handler.Init(CHelper.GetConfigDBPath());
                    // Pages are 1-based: with size 250 and a batch size of 100 the offsets checked
                    // are 0, 100 and 200, so pages 1 to 3 are fetched and the check fails at 300.
                    while ((cs.PageNumber - 1) * cs.PageSize < size)
                    {
                        var contract = channel.GetLocalDomainFromMaster(cs);
                        handler.AddOrUpdate(contract.LocalDomains);
                        // Each page carries the master's timestamp at the time it was served; only
                        // the last one survives the loop.
                        newTimestamp = contract.NewUpdateDate;
                        cs.PageNumber += 1;
                    }
                }
                _log.Info("Retrieving local domain...SUCCESS");
                _log.Info("Updating local timestamp...");
                // Runs even when no page was fetched; a failed update is only logged, not thrown.
                if (ControlLists.CHelper.UpdateLocalTimestamp(Module.LocalDomain, newTimestamp))
                {
                    _log.Info("Updating local timestamp...SUCCESS");
                }
                else
                {
                    _log.Error("Updating local timestamp...FAILED");
                }
                _log.Info("<< InitializeLocalDomainDownload()");
            }
        }

        /// <summary>
        /// Service side of the count request: runs on the master and returns the number of stored
        /// local domains, or 0 when the database cannot be initialized.
        /// </summary>
        public int GetLocalDomainSizeFromMaster()
        {
            _log.Info(">> GetLocalDomainSizeFromMaster()");

            var count = 0;
            using (var handler = new CDBFactory(SetupType.WebAPI).GetLocalDomainDB())
            {
                if (handler.Init(CHelper.GetConfigDBPath()))
                {
                    count = handler.GetLocalDomainsTotal();
                }
            }

            _log.Info("Local Domain Size [{0}]", count);
            _log.Info("<< GetLocalDomainSizeFromMaster()");
            return count;
        }

        /// <summary>
        /// Service side of the page request: returns one page of local domains plus the master's
        /// current local domain timestamp.
        /// </summary>
        public LDContract GetLocalDomainFromMaster(ChunkSize cs)
        {
            _log.Info(">> GetLocalDomainFromMaster");

            _log.Info("Requesting Page [{0}]", cs.PageNumber);
            _log.Info("Page Size [{0}]", cs.PageSize);

            var contract = new LDContract();
            // This stamp is what the downloading node stores after its last page.
            contract.NewUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.LocalDomain);

            using (var handler = new CDBFactory(SetupType.WebAPI).GetLocalDomainDB())
            {
                handler.Init(CHelper.GetConfigDBPath());
                // cs.PageNumber is passed through unchanged, so it is 1-based as sent by
                // InitializeLocalDomainDownload.
                contract.LocalDomains = handler.GetLocalDomain(cs.PageNumber, cs.PageSize);
            }

            _log.Info("<< GetLocalDomainFromMaster");
            return contract;
        }

        /// <summary>
        /// Pushes this node's whole local domain list to the master in batches of Cfg.BatchSize,
        /// each handled remotely by AddToMasterLocalDomain.
        /// </summary>
        public void SendLocalDomainToMaster()
        {
            _log.Info(">> SendLocalDomainToMaster()");

            var cObj = CHelper.GetMasterServer();

            _log.Info("Connecting to master server...");
            var clientChannelFactory = CHelper.BuildChannelFactory(cObj.MultiNodeSetup.MasterServer, Convert.ToInt32(cObj.MultiNodeSetup.RemotePort));
            using (var client = clientChannelFactory.GetClientChannel())
            {
                var channel = client.Channel;

                using (var handler = new CDBFactory(SetupType.WebAPI).GetLocalDomainDB())
                {
                    // Any failure while reading or sending is logged and swallowed, so batches
                    // after the failing one are not sent and the caller sees no error; building
                    // the channel above lies outside this try.
                    try
                    {
                        handler.Init(CHelper.GetConfigDBPath());
                        var ldSize = handler.GetLocalDomainsTotal();
                        _log.Info("Local Domain Size: [{0}]", ldSize);

                        var bs = Cfg.BatchSize;

                        var index = 0;
                        // The post-increment makes index 1 on the first pass, so page numbers are
                        // 1-based: size 250 with batch 100 compares 0, 100 and 200 and sends pages
                        // 1, 2 and 3.
                        while ((index++ * bs) < ldSize)
                        {
                            var ldContract = new LDContract();
                            ldContract.LocalDomains = handler.GetLocalDomain(index, bs);
                            channel.AddToMasterLocalDomain(ldContract);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Error while sending global local domain to master. Error Message: {0}", ex.Message);
                        _log.Error("Full Error Details: {0}", ex.ToString());
                    }
                }
                _log.Info("<< SendLocalDomainToMaster()");
            }
        }
        /// <summary>
        /// Master-side entry for added or updated local domains: writes them locally and relays
        /// them to the other hosts through AddToSlaveLocalDomain.
        /// </summary>
        public void AddToMasterLocalDomain(LDContract ldContract)
        {
            ModifyMasterLocalDomain(ldContract, "AddToMasterLocalDomain",
                (handler, localDomains) => handler.AddOrUpdate(localDomains),
                (channel, contract) => channel.AddToSlaveLocalDomain(contract),
                MultiNodeAction.Add);
        }

        /// <summary>
        /// Applies a batch received from the master on this node through ModifySlaveLocalDomain.
        /// </summary>
        public void AddToSlaveLocalDomain(LDContract ldContract)
        {
            ModifySlaveLocalDomain(ldContract, "AddToSlaveLocalDomain",
                (handler, list) => handler.AddOrUpdate(list));
        }

        /// <summary>
        /// Same flow as AddToMasterLocalDomain, with a delete on the database and
        /// DeleteFromSlaveLocalDomain on each relayed host.
        /// </summary>
        public void DeleteFromMasterLocalDomain(LDContract ldContract)
        {
            ModifyMasterLocalDomain(ldContract, "DeleteFromMasterLocalDomain",
                (handler, localDomains) => handler.Delete(localDomains),
                (channel, contract) => channel.DeleteFromSlaveLocalDomain(contract),
                MultiNodeAction.Delete);
        }

        /// <summary>
        /// Shared master-side path for add and delete; the two delegates supply the database
        /// operation and the call made on each other host, and multiNodeAction only changes log
        /// wording.
        /// </summary>
        private static void ModifyMasterLocalDomain(
            LDContract ldContract,
            string methodName,
            Func<CLclDom_DBHandler, List<MELocalDomain>, bool> modifyDomain,
            Action<ISynchronizedConfiguration, LDContract> modifyChannel,
            MultiNodeAction multiNodeAction)
        {
            if (ldContract == null)
            {
                throw new ArgumentNullException("ldContract");
            }
            _log.Info(string.Format(">> {0}(List size [{1}])", methodName, ldContract.LocalDomains.Count));

            // Both names are lower-cased before any comparison here and in the relay step.
            var senderMcName = ldContract.SenderMachineName.ToLowerInvariant();
            var currentMcName = System.Environment.MachineName.ToLowerInvariant();
            // OldUpdateDate is overwritten with this node's timestamp from before the change, and
            // that value travels with the contract to the relayed hosts.
            ldContract.OldUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.LocalDomain);

            // When the batch came from this machine, the database write and timestamp update are
            // skipped and only the relay step runs.
            if (!CHelper.IsServerNameEqualToMachineName(senderMcName, currentMcName))
            {
                using (var handler = new CDBFactory(SetupType.WebAPI).GetLocalDomainDB())
                {
                    // Returning here or on a failed write below also skips relaying, so other
                    // hosts never receive a batch this node could not apply.
                    if (!handler.Init(CHelper.GetConfigDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }
                    bool isDbUpdated = modifyDomain(handler, ldContract.LocalDomains);
                    if (!isDbUpdated)
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                    var action = multiNodeAction == MultiNodeAction.Delete ? "deleted from" : "added to";
                    _log.Info(string.Format("Successfully {0} local db", action));
                }
                // The local timestamp is replaced by the batch's NewUpdateDate only when
                // GetTimeStampState reports IsNewer; any other state leaves it unchanged.
                var ts = ControlLists.CHelper.GetTimeStampState(Module.LocalDomain, ldContract.NewUpdateDate);
                if (ts == TimeStampState.IsNewer)
                {
                    _log.Info("Updating local timestamp...");
                    if (ControlLists.CHelper.UpdateLocalTimestamp(Module.LocalDomain, ldContract.NewUpdateDate))
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                    {
                        _log.Error("Updating local timestamp...FAILED");
                    }
                }
                
            }
            SendUpdateMasterLocalDomain(ldContract, methodName, modifyChannel, currentMcName, senderMcName, multiNodeAction);
            _log.Info(string.Format("<< {0}()", methodName));
        }

        /// <summary>
        /// Relays the contract to each host in the multi-node setup except this machine and the
        /// sender, so a batch is not echoed back to where it came from.
        /// </summary>
        private static void SendUpdateMasterLocalDomain(
            LDContract ldContract,
            string methodName,
            Action<ISynchronizedConfiguration, LDContract> modifyChannel,
            string currentMachineName,
            string senderMachineName,
            MultiNodeAction multiNodeAction)
        {
            var cObj = CHelper.GetMasterServer();
            var hosts = cObj.MultiNodeSetup.HostNames;
            foreach (var host in hosts)
            {
                if (CHelper.IsServerNameEqualToMachineName(host.Server, currentMachineName) ||
                    CHelper.IsServerNameEqualToMachineName(host.Server, senderMachineName))
                    continue;

                _log.Info("Sending update to [{0}]", host.Server);
                _log.Info("HostURL: {0}", host.URL);
                _log.Info("Port: {0}", host.ConfigurationPort);
                try
                {
                    // Hosts are reached on their ConfigurationPort, not the master's RemotePort;
                    // each host gets its own channel, disposed after the one call.
                    var clientChannelFactory = CHelper.BuildChannelFactory(host.Server, Convert.ToInt32(host.ConfigurationPort));
                    using (var channelFactory = clientChannelFactory.GetClientChannel())
                    {
                        modifyChannel(channelFactory.Channel, ldContract);
                    }
                }
                catch (Exception ex)
                {
                    // A failing host is logged and skipped; the loop goes on to the remaining
                    // hosts and the caller sees no error.
                    var action = multiNodeAction == MultiNodeAction.Delete ? "delete " : string.Empty;
                    _log.Error(string.Format("Error while trying to send {0}update to client [{1}]", action, host));
                    _log.Error("Error Message: [{0}]", ex.Message);
                    _log.Error("Full Error Details: {0}", ex.ToString());
                }
            }
        }

        public void DeleteFromSlaveLocalDomain(LDContract ldContract)
        {
            ModifySlaveLocalDomain(ldContract, "DeleteFromSlaveLocalDomain",
                (handler, list) => handler.Delete(list));
        }

        /// <summary>
        /// Slave-side path shared by add and delete: checks the argument and builds a deferred
        /// database update. It hands that update to ModifySlave together with
        /// InitializeLocalDomainDownload, which performs a full paged reload from the master.
        /// </summary>
        private void ModifySlaveLocalDomain(
            LDContract ldContract,
            string methodName,
            Func<CLclDom_DBHandler, List<MELocalDomain>, bool> modifyDb)
        {
            ArgumentIsNotNull(ldContract, "ldContract");
            // The validator lambda always returns true, so whether the call goes on rests on
            // Validate's other arguments.
            const bool isValid = true;
            if (!Validate(methodName, ldContract.LocalDomains.Count,
                () => isValid, string.Empty))
            {
                return;
            }

            // Nothing touches the database until this delegate is invoked; the three lambdas pick
            // the local domain handler from the factory, apply the change, and initialize the
            // handler on the config database path.
            Func<bool> updateDatabase = () => UpdateDatabase(methodName,
                dbFactory => dbFactory.GetLocalDomainDB(),
                handler => modifyDb(handler, ldContract.LocalDomains),
                handler => handler.Init(CHelper.GetConfigDBPath()));

            ModifySlave(ldContract, methodName,
                Module.LocalDomain,
                () => updateDatabase(),
                InitializeLocalDomainDownload);
        }

        #endregion

        #region SMTP_Users

        /// <summary>
        /// Same paged pull as InitializeLocalDomainDownload, for SMTP users, using Add rather than
        /// AddOrUpdate.
        /// </summary>
        public void InitializeSMTPUserDownload()
        {

            _log.Info(">> InitializeSMTPUserDownload()");

            var cObj = CHelper.GetMasterServer();

            _log.Info("Connecting to master server...");
            var clientChannelFactory = CHelper.BuildChannelFactory(cObj.MultiNodeSetup.MasterServer, Convert.ToInt32(cObj.MultiNodeSetup.RemotePort));
            using (var client = clientChannelFactory.GetClientChannel())
            {
                var channel = client.Channel;
                // Both the master and this node must be in SMTP mode; if either is not, nothing is
                // fetched and the timestamp is left alone.
                if (channel.IsSMTPMode() && CHelper.IsSMTPMode())
                {
                    var size = channel.GetSMTPUserSizeFromMaster();
                    var newTimestamp = new DateTime();
                    var cs = new ChunkSize
                    {
                        PageNumber = 1,
                        PageSize = Cfg.BatchSize
                    };
                    _log.Info("Retrieving smtp user...");
                    using (var handler = new CDBFactory(SetupType.WebAPI).GetSmtpUserDB())
                    {
                        // SMTP users are kept in the Avapicfg database, not the config database
                        // used for local domains.
                        handler.Init(CHelper.GetAvapicfgDBPath());
                        while ((cs.PageNumber - 1) * cs.PageSize < size)
                        {
                            var contract = channel.GetSMTPUserFromMaster(cs);
                            handler.Add(contract.SmtpUsers);
                            newTimestamp = contract.NewUpdateDate;
                            cs.PageNumber += 1;
                        }
                    }
                    // Called after the handler is disposed and before the timestamp update, so the
                    // refresh follows the written data.
                    CsForceRefresh();
                    _log.Info("Retrieving smtp user...SUCCESS");
                    _log.Info("Updating local timestamp...");
                    if (ControlLists.CHelper.UpdateLocalTimestamp(Module.SmtpUser, newTimestamp))
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                    {
                        _log.Error("Updating local timestamp...FAILED");
                    }
                }
                else
                {
                    _log.Info("Either Master server or Slave server is not an SMTP server...skipping synchronization");
                }
                _log.Info("<< InitializeSMTPUserDownload()");
            }
        }

        /// <summary>
        /// Master-side count of SMTP users; returns 0 when the database cannot be initialized.
        /// </summary>
        public int GetSMTPUserSizeFromMaster()
        {
            _log.Info(">> GetSMTPUserSizeFromMaster()");

            var count = 0;
            using (var handler = new CDBFactory(SetupType.WebAPI).GetSmtpUserDB())
            {
                if (handler.Init(CHelper.GetAvapicfgDBPath()))
                {
                    count = handler.GetSMTPUserTotal();
                }
            }

            _log.Info("SMTP User Size [{0}]", count);
            _log.Info("<< GetSMTPUserSizeFromMaster()");
            return count;
        }

        /// <summary>
        /// Returns one 1-based page of SMTP users together with the master's current SMTP user
        /// timestamp.
        /// </summary>
        public SUContract GetSMTPUserFromMaster(ChunkSize cs)
        {
            _log.Info(">> GetSMTPUserFromMaster");

            _log.Info("Requesting Page [{0}]", cs.PageNumber);
            _log.Info("Page Size [{0}]", cs.PageSize);

            var contract = new SUContract();
            contract.NewUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.SmtpUser);

            using (var handler = new CDBFactory(SetupType.WebAPI).GetSmtpUserDB())
            {
                handler.Init(CHelper.GetAvapicfgDBPath());
                contract.SmtpUsers = handler.GetSMTPUser(cs.PageNumber, cs.PageSize);
            }

            _log.Info("<< GetSMTPUserFromMaster");
            return contract;
        }

        /// <summary>
        /// Pushes all local SMTP users to the master in batches of Cfg.BatchSize, only when both
        /// sides are in SMTP mode.
        /// </summary>
        public void SendSMTPUserToMaster()
        {
            _log.Info(">> SendSMTPUserToMaster()");

            var cObj = CHelper.GetMasterServer();

            _log.Info("Connecting to master server...");
            var clientChannelFactory = CHelper.BuildChannelFactory(cObj.MultiNodeSetup.MasterServer, Convert.ToInt32(cObj.MultiNodeSetup.RemotePort));
            using (var client = clientChannelFactory.GetClientChannel())
            {
                var channel = client.Channel;
                if (channel.IsSMTPMode() && CHelper.IsSMTPMode())
                {
                    using (var handler = new CDBFactory(SetupType.WebAPI).GetSmtpUserDB())
                    {
                        try
                        {
                            handler.Init(CHelper.GetAvapicfgDBPath());
                            var size = handler.GetSMTPUserTotal();
                            _log.Info("SMTP User Size: [{0}]", size);
                            var bs = Cfg.BatchSize;
                            var index = 0;
                            // Same paging as SendLocalDomainToMaster: index becomes 1 on the first
                            // check, so size 150 with batch 100 sends pages 1 and 2.
                            while ((index++ * bs) < size)
                            {
                                var suContract = new SUContract();
                                suContract.SmtpUsers = handler.GetSMTPUser(index, bs);
                                channel.AddToMasterSMTPUser(suContract);
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.Error("Error while sending SMTP User to master. Error Message: {0}", ex.Message);
                            _log.Error("Full Error Details: {0}", ex.ToString());
                        }
                    }
                    // Runs even when the try block logged an error, since the exception never
                    // leaves the using block.
                    CsForceRefresh();
                }
                else
                {
                    _log.Info("Either Master server or Slave server is not an SMTP server...skipping synchronization");
                }
            }
            _log.Info("<< SendSMTPUserToMaster()");
        }

        /// <summary>
        /// Master-side entry for SMTP users: adds them locally and relays them with
        /// AddToSlaveSMTPUser.
        /// </summary>
        public void AddToMasterSMTPUser(SUContract suContract)
        {
            ModifyMasterSmtpUser(suContract, "AddToMasterSMTPUser",
                (handler, smtpUsers) => handler.Add(smtpUsers),
                (configuration, contract) => configuration.AddToSlaveSMTPUser(contract));
        }

        /// <summary>
        /// SMTP user counterpart of ModifyMasterLocalDomain, with an extra SMTP mode gate and a
        /// refresh after the write.
        /// </summary>
        private void ModifyMasterSmtpUser(SUContract suContract,
        string methodName,
        Func<CSmtpUser_DBHandler, List<SmtpUser>, bool> modifySmtpUser,
        Action<ISynchronizedConfiguration, SUContract> modifyChannelSlaveSmtpUser)
        {
            if (suContract == null)
            {
                throw new ArgumentNullException("suContract");
            }
            _log.Info(string.Format(">> {0}(List size [{1}])", methodName, suContract.SmtpUsers.Count));

            // Only this node's SMTP mode is checked here; when it is off the batch is neither
            // written nor relayed.
            if (!(CHelper.IsSMTPMode()))
            {
                _log.Info("Master server is not an SMTP server...skipping synchronization");
                _log.Info(string.Format("<< {0}()", methodName));
                return;
            }
            var senderMcName = suContract.SenderMachineName.ToLowerInvariant();
            var currentMcName = System.Environment.MachineName.ToLowerInvariant();
            // Records this node's timestamp from before the change in the contract, as the local
            // domain path does.
            suContract.OldUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.SmtpUser);

            if (!CHelper.IsServerNameEqualToMachineName(senderMcName, currentMcName))
            {
                using (var handler = new CDBFactory(SetupType.WebAPI).GetSmtpUserDB())
                {
                    // A failed init or write returns before the refresh, the timestamp update and
                    // the relay step.
                    if (!handler.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }
                    bool isDbUpdated = modifySmtpUser(handler, suContract.SmtpUsers);
                    if (!isDbUpdated)
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                    // Success is logged only for the add path; any other method name writes
                    // silently.
                    if (methodName == "AddToMasterSMTPUser")
                    {
                        _log.Info("Successfully added to local db");
                    }
                }
                // The refresh runs only after a successful write, and before the timestamp moves.
                CsForceRefresh();
                var ts = ControlLists.CHelper.GetTimeStampState(Module.SmtpUser, suContract.NewUpdateDate);
                if (ts == TimeStampState.IsNewer)
                {
                    _log.Info("Updating local timestamp...");
                    if (ControlLists.CHelper.UpdateLocalTimestamp(Module.SmtpUser, suContract.NewUpdateDate))
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                    {
                        _log.Error("Updating local timestamp...FAILED");
                    }
                }

            }
            // Relaying runs whether or not this node wrote the batch, and receives both
            // lower-cased names and the slave callback.
            SendUpdatesMasterSmtpUser(suContract, methodName, modifyChannelSlaveSmtpUser, currentMcName, senderMcName);
            _log.Info(string.Format("<< {0}()", methodName));
        }
        #endregion

    }
}
