using System;
using MEC.Configuration.Base;
using MEC.ConfigurationServices;
using System.Configuration;
using System.ServiceModel;
using System.Threading;
using ZalriNia.ControlLists;
using ZalriNia.ControlLists.AWL;
using ZalriNia.Logger;
using ZalriNia.ControlLists.AdvancedEmailSecurity;
using ZalriNia.ControlLists.AdvancedEmailSecurity.EmailExploit;
using ZalriNia.ControlLists.GeneralSettings;
using ZalriNia.ControlLists.GeneralSettings.Settings;
using ZalriNia.Utilities.WCF;

namespace ZalriNia.CentralizedConfiguration
{
    public partial class SynchronizedConfiguration : ISynchronizedConfiguration
    {
        #region Public Methods

        #region Configuration Synchronizations

        #region Auto Whitelist

        public void UpdateToSlaveAutoWhitelist(AWContract awlContract)
        {
            ArgumentIsNotNull(awlContract, "awlContract");
            _log.Info(">> UpdateToSlaveAutoWhitelist()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsAutoWhitelistEnabled)
            {
                _log.Info("Autowhitelist synchronization is disabled...returning");
                _log.Info("<< UpdateToSlaveAutoWhitelist()");
                return;
            }

            // DOWNLOAD THE FULL CONFIG FILE
            TimeStampState timeStampState = ControlLists.CHelper.GetTimeStampState(Module.AutoWhitelist, awlContract.OldUpdateDate);
            if (timeStampState == TimeStampState.TooOld)
            {
                _log.Warn("Local timestamp is smaller then the ops timestamp...forcing a full download.");
                _log.Info("<< UpdateToSlaveAutoWhitelist()");
                
                // THEN START DOWNLOADING THE AUTOWHITELIST
                Thread t = new Thread(() =>
                {
                    try { InitializeAutoWhitelistDownload(); }
                    catch (Exception exc) { _log.Error("A problem occurred while downloading the Autowhitelist. Ex: {0}", exc); }
                });
                t.Start();

                return;

            }

            _log.Info("Updating local database...");
            using (CAWL_DBHandler cDB = new CDBFactory(SetupType.Slave).GetAutoWhitelistDB())
            {
                if (!cDB.Init(CHelper.GetControlListDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< UpdateToSlaveAutoWhitelist()");
                    return;
                }

                if (!cDB.Update(awlContract.IsAutoWhitelistEnabled, awlContract.IsAutoWhitelistAutoPopulated, awlContract.MaxNumberOfEntries))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< UpdateToSlaveAutoWhitelist()");
                    return;
                }
            }

            _log.Info("Updating local database...SUCCESS");

            // Register the timestamp
            LogUpdateTimeStamp(timeStampState, TimeStampState.NotTooOld, Module.AutoWhitelist, awlContract.NewUpdateDate);

            _log.Info("<< UpdateToSlaveAutoWhitelist()");
        }

        private static void RetrieveAutoWhitelist(ISynchronizedConfiguration clientChannel, ChunkSize chunkSize, int size, ref DateTime timeStamp)
        {
            using (CAWL_DBHandler cAwlDB = new CDBFactory(SetupType.Slave).GetAutoWhitelistDB())
            {
                try
                {
                    // Init db
                    cAwlDB.Init(CHelper.GetControlListDBPath());

                    AWContract awlContract = clientChannel.GetAutoWhitelistFromMaster(chunkSize);

                    // Update options
                    cAwlDB.Update(awlContract.IsAutoWhitelistEnabled, awlContract.IsAutoWhitelistAutoPopulated, awlContract.MaxNumberOfEntries);
                    // Add the autowhitelist to the local DB

                    if (size > 0)
                    {
                        cAwlDB.AddOrUpdate(awlContract.AllAutoWhitelist);
                        timeStamp = awlContract.NewUpdateDate;
                        chunkSize.PageNumber++;

                        while ((chunkSize.PageNumber - 1) * chunkSize.PageSize < size)
                        {
                            awlContract = clientChannel.GetAutoWhitelistFromMaster(chunkSize);
                            cAwlDB.AddOrUpdate(awlContract.AllAutoWhitelist);
                            timeStamp = awlContract.NewUpdateDate;
                            chunkSize.PageNumber++;
                        }
                    }
                }
                catch (Exception exc)
                {
                    _log.Error("A problem occurred while getting the configuration for Autowhitelist. Ex: {0}", exc);
                    throw;
                }

            }
        }

        public void InitializeAutoWhitelistDownload()
        {
            _log.Info(">> InitializeAutoWhitelistDownload()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsAutoWhitelistEnabled)
            {
                _log.Info(" Whitelist is disabled...returning");
                _log.Info("<< InitializeAutoWhitelistDownload()");
                return;
            }

            if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.AutoWhitelist) && TrxMonitor.FirstTimeSyncReady)
            {
                _log.Info("Another full update is running...returning");
                _log.Info("<< InitializeAutoWhitelistDownload()");
                return;
            }

            CentralizationObj masterServer = CHelper.GetMasterServer();
            _log.Info("Connecting to master server...");
            ChannelFactory<ISynchronizedConfiguration> channelFactory = CHelper.BuildChannelFactory(
                masterServer.MultiNodeSetup.MasterServer,
                Convert.ToInt32(masterServer.MultiNodeSetup.RemotePort));

            try
            {
            using (WcfClientChannel<ISynchronizedConfiguration> channel = channelFactory.GetClientChannel())
            {
                ISynchronizedConfiguration clientChannel = channel.Channel;
                int AutoWhitelistSize = clientChannel.GetAutoWhitelistSizeFromMaster();
                DateTime TimeStamp = DateTime.MinValue;

                ChunkSize chunkSize = new ChunkSize {PageNumber = 1, PageSize = Cfg.BatchSize};

                _log.Info("Retrieving auto whitelist...");
                RetrieveAutoWhitelist(clientChannel, chunkSize, AutoWhitelistSize, ref TimeStamp);
                _log.Info("Retrieving auto whitelist...SUCCESS");

                // Finalize timestamp
                _log.Info("Updating local timestamp...");
                if (ControlLists.CHelper.UpdateLocalTimestamp(Module.AutoWhitelist, TimeStamp))
                    _log.Info("Updating local timestamp...SUCCESS");
                else
                    _log.Error("Updating local timestamp...FAILED");

                _log.Info("<< InitializeAutoWhitelistDownload()");
            }
            }
            finally
            {
                TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.AutoWhitelist);
            }
        }

        public void SendAutoWhitelistToMaster()
        {
            _log.Info(">> SendAutoWhitelistToMaster()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsAutoWhitelistEnabled)
            {
                _log.Info("Auto Whitelist is disabled...returning");
                _log.Info("<< SendAutoWhitelistToMaster()");
                return;
            }

            if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.AutoWhitelist) && TrxMonitor.FirstTimeSyncReady)
            {
                _log.Info("Another full update is running...returning");
                _log.Info("<< SendAutoWhitelistToMaster()");
                return;
            }

            try
            {
            CentralizationObj masterServer = CHelper.GetMasterServer();

            _log.Info("Connecting to master server...");
            ChannelFactory<ISynchronizedConfiguration> channelFactory = CHelper.BuildChannelFactory(
                masterServer.MultiNodeSetup.MasterServer,
                Convert.ToInt32(masterServer.MultiNodeSetup.RemotePort));

            using (WcfClientChannel<ISynchronizedConfiguration> channel = channelFactory.GetClientChannel())
            {
                ISynchronizedConfiguration clientChannel = channel.Channel;

                using (CAWL_DBHandler cAwlDB = new CDBFactory(SetupType.Slave).GetAutoWhitelistDB())
                {
                    try
                    {
                        // Init db
                        cAwlDB.Init(CHelper.GetControlListDBPath());

                        // Read size
                        int size = cAwlDB.GetAutoWhitelistTotal();
                        _log.Info("Auto Whitelist Size: [{0}]", size);

                        int i = 0;
                        while ((i++) * Cfg.BatchSize < size)
                        {
                            AWContract awlContract = new AWContract
                            {
                                AllAutoWhitelist = cAwlDB.GetAutoWhitelist(i, Cfg.BatchSize)
                            };

                            clientChannel.AddToMasterAutoWhitelist(awlContract);
                        }

                    }
                    catch (Exception exc)
                    {
                        _log.Error("Error while sending global whitelist to master. Error Message: {0}", exc.Message);
                        _log.Error("Full Error Details: {0}", exc.ToString());
                    }
                }

                _log.Info("<< SendAutoWhitelistToMaster()");
            }

            }
            finally
            {
                TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.AutoWhitelist);
            }
        }

        #endregion

        #region Email Exploit

        public void AddToMasterEmailExploitList(EELContract eelContract)
        {
            _log.Info(">> AddToMasterEmailExploit()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsAdvancedEmailSecuritySettingsEnabled)
            {
                _log.Info("Adavanced Mail Security Configuration is disabled...returning");
                _log.Info("<< AddToMasterEmailExploit()");
                return;
            }

            string senderMachineName = eelContract.SenderMachineName.ToLowerInvariant();
            string localMachineName = Environment.MachineName.ToLowerInvariant();

            eelContract.OldUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.EmailExploitList);

            // If the sender and the recipient are the same, avoid double entry
            if (!CHelper.IsServerNameEqualToMachineName(senderMachineName, localMachineName))
            {
                using (CEE_DBHandler cDB = new CDBFactory(SetupType.Slave).GetEmailExploitDB())
                {
                    if (!cDB.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    if (!cDB.AddEmailExploitList(eelContract.EmailExploitList))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                }

                CsForceRefresh();

                TimeStampState timeStampState = ControlLists.CHelper.GetTimeStampState(Module.EmailExploitList, eelContract.NewUpdateDate);
                if (timeStampState == TimeStampState.TooOld)
                {
                    _log.Info("Updating local timestamp...");

                    if (ControlLists.CHelper.UpdateLocalTimestamp(Module.EmailExploitList, eelContract.NewUpdateDate))
                        _log.Info("Updating local timestamp...SUCCESS");
                    else
                        _log.Error("Updating local timestamp...FAILED");
                }

                _log.Info("Successfully added to local db");
            }

            foreach (var m in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (CHelper.IsServerNameEqualToMachineName(m.Server, localMachineName))
                    continue;
                if (CHelper.IsServerNameEqualToMachineName(m.Server, senderMachineName))
                    continue;

                _log.Info("Scheduling tx for [{0}]", m.Server);
                CMultiNodeHandler.AddEntry(
                    eelContract.EmailExploitList,
                    Module.EmailExploitList,
                    MultiNodeAction.Add,
                    m.Server,
                    eelContract.NewUpdateDate,
                    eelContract.OldUpdateDate);
            }

            _log.Info("<< AddToMasterEmailExploit()");
        }

        public void AddToSlaveEmailExploitList(EELContract eelContract)
        {
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.EmailExploitList))
                throw new Exception("A full update is running");

            _log.Info(">> AddToSlaveEmailExploitList()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsAdvancedEmailSecuritySettingsEnabled)
            {
                _log.Info("Advanced Email Security Configuration is disabled...returning");
                _log.Info("<< AddToSlaveEmailExploitList()");
                return;
            }

            TimeStampState timeStampState = ControlLists.CHelper.GetTimeStampState(Module.EmailExploitList, eelContract.OldUpdateDate);

            _log.Info("Updating local database...");
            using (CEE_DBHandler cDB = new CDBFactory(SetupType.Slave).GetEmailExploitDB())
            {
                if (!cDB.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< AddToSlaveEmailExploitList()");
                    return;
                }

                if (!cDB.AddEmailExploitList(eelContract.EmailExploitList))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< AddToSlaveEmailExploitList()");
                    return;
                }
            }

            CsForceRefresh();

            _log.Info("Updating local database...SUCCESS");

            if (timeStampState == TimeStampState.NotTooOld)
            {
                _log.Info("Updating local timestamp...");
                if (ControlLists.CHelper.UpdateLocalTimestamp(Module.EmailExploitList, eelContract.NewUpdateDate))
                    _log.Info("Updating local timestamp...SUCCESS");
                else
                    _log.Error("Updating local timestamp...FAILED");
            }

            _log.Info("<< AddToSlaveEmailExploitList()");
        }

        public EELContract GetEmailExploitListFromMaster()
        {
            _log.Info(">> GetEmailExploitListFromMaster");
            EELContract  eelContract= new EELContract();


            // Update email exploit
            using (CEE_DBHandler cDB = new CDBFactory(SetupType.Slave).GetEmailExploitDB())
            {
                cDB.Init(CHelper.GetAvapicfgDBPath());
                eelContract.EmailExploitList = cDB.GetEmailExploitList();
            }

            _log.Info("<< GetEmailExploitListFromMaster");
            return eelContract;
        }
        

        public void InitializeEmailExploitListDownload()
        {
            _log.Info(">> InitializeEmailExploitListDownload()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsAdvancedEmailSecuritySettingsEnabled)
            {
                _log.Info("Advanced Email Security Configuration is disabled...returning");
                _log.Info("<< InitializeEmailExploitListDownload()");
                return;
            }

            if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.EmailExploitList) && TrxMonitor.FirstTimeSyncReady)
            {
                _log.Info("Another full update is running...returning");
                _log.Info("<< InitializeEmailExploitListDownload()");
                return;
            }

            CentralizationObj masterServer = CHelper.GetMasterServer();

            _log.Info("Connecting to master server...");
            ChannelFactory<ISynchronizedConfiguration> channelFactory = CHelper.BuildChannelFactory(
                masterServer.MultiNodeSetup.MasterServer,
                Convert.ToInt32(masterServer.MultiNodeSetup.RemotePort));

            try
            {
            using (WcfClientChannel<ISynchronizedConfiguration> channel = channelFactory.GetClientChannel())
            {
                ISynchronizedConfiguration clientChannel = channel.Channel;
                DateTime TimeStamp = new DateTime();

                

                _log.Info("Retrieving trojan...");
                // Update email exploit
                using (CEE_DBHandler cDB = new CDBFactory(SetupType.Slave).GetEmailExploitDB())
                {
                    cDB.Init(CHelper.GetAvapicfgDBPath());
                    EELContract eelContract = clientChannel.GetEmailExploitListFromMaster();
                    cDB.AddEmailExploitList(eelContract.EmailExploitList);
                }

                CsForceRefresh();
                _log.Info("Retrieving trojan...SUCCESS");


                
                // Finalize timestamp
                _log.Info("Updating local timestamp...");
                if (ControlLists.CHelper.UpdateLocalTimestamp(Module.EmailExploitList, TimeStamp))
                    _log.Info("Updating local timestamp...SUCCESS");
                else
                    _log.Error("Updating local timestamp...FAILED");

                _log.Info("<< InitializeEmailExploitListDownload()");
            }
            }
            finally
            {
                TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.EmailExploitList);
            }
        }

        #endregion

        #region General Settings

        public void InitializeGeneralSettingsDownload()
        {
            _log.Info(">> InitializeGeneralSettingsDownload()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled)
            {
                _log.Info("General settings is disabled...returning");
                _log.Info("<< InitializeGeneralSettingsDownload()");
                return;
            }

            if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.GeneralSettings) && TrxMonitor.FirstTimeSyncReady)
            {
                _log.Info("Another full update is running...returning");
                _log.Info("<< InitializeGeneralSettingsDownload()");
                return;
            }

            try
            {
            CentralizationObj masterServer = CHelper.GetMasterServer();

            _log.Info("Connecting to master server...");
            ChannelFactory<ISynchronizedConfiguration> channelFactory = CHelper.BuildChannelFactory(
                masterServer.MultiNodeSetup.MasterServer,
                Convert.ToInt32(masterServer.MultiNodeSetup.RemotePort));

            using (WcfClientChannel<ISynchronizedConfiguration> channel = channelFactory.GetClientChannel())
            {
                ISynchronizedConfiguration clientChannel = channel.Channel;
                int generalSettingsRuleSize = clientChannel.GetGeneralSettingsSizeFromMaster();
                DateTime TimeStamp = new DateTime();

                ChunkSize cs = new ChunkSize();
                cs.PageNumber = 1;
                cs.PageSize = 1;

                _log.Info("Retrieving general settings form master...");

                using (CGenSet_DBHandler cDB = new CDBFactory(SetupType.Slave).GetGeneralSettingsDB())
                {
                    cDB.Init(CHelper.GetAvapicfgDBPath());

                    while ((cs.PageNumber - 1) * cs.PageSize < generalSettingsRuleSize)
                    {
                        GeneralSettingsSyncContract generalSettingsRule = clientChannel.GetGeneralSettingsFromMaster(cs);
                        cDB.AddOrUpdateWholeRule(generalSettingsRule.GeneralSettingsSync);
                        TimeStamp = generalSettingsRule.NewUpdateDate;
                        cs.PageNumber++;
                    }
                }

                CsForceRefresh();
                _log.Info("Retrieving general settings...SUCCESS");

                // Finalize timestamp
                _log.Info("Updating local timestamp...");
                if (ControlLists.CHelper.UpdateLocalTimestamp(Module.GeneralSettings, TimeStamp))
                    _log.Info("Updating local timestamp...SUCCESS");
                else
                    _log.Error("Updating local timestamp...FAILED");

                _log.Info("<< InitializeGeneralSettingsDownload()");
            }

            }
            finally
            {
                TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.GeneralSettings);
            }
        }

        public void SendGeneralSettingsToMaster()
        {
            _log.Info(">> SendGeneralSettingsToMaster()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled)
            {
                _log.Info(AttachmentFilterDisabled);
                _log.Info("<< SendGeneralSettingsToMaster()");
                return;
            }

            if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.GeneralSettings) && TrxMonitor.FirstTimeSyncReady)
            {
                _log.Info("Another full update is running...returning");
                _log.Info("<< SendGeneralSettingsToMaster()");
                return;
            }

            try
            {
            CentralizationObj masterServer = CHelper.GetMasterServer();

            _log.Info("Connecting to master server...");
            ChannelFactory<ISynchronizedConfiguration> channelFactory = CHelper.BuildChannelFactory(
                masterServer.MultiNodeSetup.MasterServer,
                Convert.ToInt32(masterServer.MultiNodeSetup.RemotePort));

            using (WcfClientChannel<ISynchronizedConfiguration> channel = channelFactory.GetClientChannel())
            {
                ISynchronizedConfiguration clientChannel = channel.Channel;

                using (CGenSet_DBHandler cDB = new CDBFactory(SetupType.Slave).GetGeneralSettingsDB())
                {
                    try
                    {
                        // Init db
                        cDB.Init(CHelper.GetAvapicfgDBPath());

                        // Read size
                        int generalSettingsSize = cDB.GetNumberOfGeneralSettingsRules();
                        _log.Info("General Settings Size: [{0}]", generalSettingsSize);
                        int i = 0;
                        while ((i++) < generalSettingsSize)
                        {
                            GeneralSettingsSyncContract generalSettingsRule = new GeneralSettingsSyncContract();
                            generalSettingsRule.GeneralSettingsSync = cDB.GetGeneralSettingsRule(i, 1);
                            generalSettingsRule.NewUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.GeneralSettings);
                            clientChannel.AddToMasterGeneralSettingsRule(generalSettingsRule);
                        }

                    }
                    catch (Exception exc)
                    {
                        _log.Error("Error while sending general settings to master. Error Message: {0}", exc.Message);
                        _log.Error("Full Error Details: {0}", exc.ToString());
                    }
                }

                _log.Info("<< SendGeneralSettingsToMaster()");
            }
            }
            finally
            {
                TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.GeneralSettings);
            }
        }
        
        public Int32 GetGeneralSettingsSizeFromMaster()
        {
            _log.Info(">> GetGeneralSettingsSizeFromMaster()");

            if (!CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled)
            {
                _log.Info("General Settings is disabled...returning");
                _log.Info("<< GetGeneralSettingsSizeFromMaster()");
                return 0;
            }
            int result = 0;
            using (CGenSet_DBHandler cDB = new CDBFactory(SetupType.Slave).GetGeneralSettingsDB())
            {
                if (cDB.Init(CHelper.GetAvapicfgDBPath()))
                {
                    result = cDB.GetNumberOfGeneralSettingsRules();
                }
            }
            _log.Info("General Settings Size [{0}]", result);
            _log.Info("<< GetGeneralSettingsSizeFromMaster()");
            return result;
        }

        #endregion

        #endregion

        #endregion
    }
}
