namespace ZalriNia.CentralizedConfiguration
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    using ZalriNia.Logger;
    using ZalriNia.ControlLists;
    using ZalriNia.ControlLists.AdvancedEmailSecurity.EmailExploit;
    using ZalriNia.ControlLists.AdvancedEmailSecurity.Trojan;
    using ZalriNia.ControlLists.TicketManager;
    using ZalriNia.ControlLists.GeneralSettings.PluginGroup;
    using ZalriNia.Utilities.WCF;

    using MEC.Configuration.Base;


    public partial class SynchronizedConfiguration : ISynchronizedConfiguration
    {
        #region ISynchronizedConfiguration Members
        
            #region Email Exploit

            /// <summary>
            /// Sends the PluginGroup settings to master
            /// </summary>
            public void SendPluginGroupToMaster()
            {
                _log.Info(">> SendPluginGroupToMaster()");

                if (!CHelper.GetMasterServer().ConfigurationSync.IsGeneralSettingsEnabled)
                {
                    _log.Info("General settings is disabled...returning");
                    _log.Info("<< SendPluginGroupToMaster()");
                    return;
                }

                // Synchronization for Full Update
                if(!CentralizedConfiguration.TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.PluginGroup) &&
                CentralizedConfiguration.TrxMonitor.FirstTimeSyncReady)
                {
                    _log.Info("Another full update is running...returning");
                    _log.Info("<< SendPluginGroupToMaster()");
                    return;
                }
                try
                {
                CentralizationObj masterObj = CHelper.GetMasterServer();

                _log.Info("Connecting to master server...");

                ChannelFactory<ISynchronizedConfiguration> factory = CHelper.BuildChannelFactory(
                    masterObj.MultiNodeSetup.MasterServer, Convert.ToInt32(masterObj.MultiNodeSetup.RemotePort));
                using (WcfClientChannel<ISynchronizedConfiguration>
                    client = (WcfClientChannel<ISynchronizedConfiguration>)factory.GetClientChannel())
                {
                    ISynchronizedConfiguration channel = client.Channel;

                    using (CPluSet_DBHandler dbHandler = new CDBFactory(SetupType.SlaveSide).GetPluginGroupDB())
                    {
                        try
                        {
                            dbHandler.Init(CHelper.GetAvapicfgDBPath());

                            int numRec = dbHandler.GetNumberOfPluginGroupRules();

                            _log.Info("PluginGroup settings Size: [{0}]", numRec);

                            int iIndex = 0;

                            while (iIndex++ < numRec)
                            {
                                PluginGroupContract contract = new PluginGroupContract();
                                contract.PluginGroup = dbHandler.GetPluginGroupRule(iIndex, 1);

                                contract.NewUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.PluginGroup);

                                channel.UpdateToMasterPluginGroupRule(contract);
                            } // end of while
                        }
                        catch (Exception ex)
                        {
                            _log.Error("Error while sending general settings to master. Error Message: {0}", ex.Message);
                            _log.Error("Full Error Details: {0}", ex.ToString());
                        }
                    } //using (CPluSet_DBHandler dbHandler = new CDBFactory(SetupType.SlaveSide).GetPluginGroupDB())

                    _log.Info("<< SendPluginGroupToMaster()");
                }
                }
                finally
                {
                    // Synchronization for Full Update
                    CentralizedConfiguration.TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.PluginGroup);
                }
	        }

            public void UpdateToMasterEmailExploit(EEContract eeContract)
            {
                _log.Info(">> UpdateToMasterEmailExploit()");

                if (!CHelper.GetMasterServer().ConfigurationSync.IsAdvancedEmailSecuritySettingsEnabled)
                {
                    _log.Info("Adavanced Mail Security Configuration is disabled...returning");
                    _log.Info("<< UpdateToMasterEmailExploit()");
                    return;
                }

                // Check if it is update from self
                string senderServer = eeContract.SenderMachineName.ToLowerInvariant();
                string myServer = Environment.MachineName.ToLowerInvariant();
                eeContract.OldUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.EmailExploit);

                // Not from myself, means import from slave
                if (!CHelper.IsServerNameEqualToMachineName(senderServer, myServer))
                {
                    using (CEE_DBHandler emailexploitDBHandler = new CDBFactory(SetupType.SlaveSide).GetEmailExploitDB())
                    {
                        if (!emailexploitDBHandler.Init(CHelper.GetAvapicfgDBPath()))
                        {
                            _log.Error("Failed to initialize database...returning");
                            return;
                        }
                        if (!emailexploitDBHandler.UpdateRule(eeContract.EmailExploit))
                        {
                            _log.Error("Failed to update database with new list...returning");
                            return;
                        }
                    } // using (CEE_DBHandler emailexploitDBHandler = new CDBFactory(SetupType.SlaveSide).GetEmailExploitDB())

                    CsForceRefresh();

                    TimeStampState tsStateEE = ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.EmailExploit, eeContract.NewUpdateDate);
                    if (tsStateEE == TimeStampState.Later)
                    {
                        _log.Info("Updating local timestamp...");
                        if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.EmailExploit, eeContract.NewUpdateDate))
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

                // TX to other slave from master
                foreach (CentralizationHost host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
                {
                    if (CHelper.IsServerNameEqualToMachineName(host.Server, myServer))
                        continue;
                    if (CHelper.IsServerNameEqualToMachineName(host.Server, senderServer))
                        continue;

                    _log.Info("Scheduling tx for [{0}]", host.Server);
                    CMultiNodeHandler.AddEntry(
                        eeContract.EmailExploit, 
                        Module.EmailExploit,
                        MultiNodeAction.Update, 
                        host.Server, 
                        eeContract.NewUpdateDate, 
                        eeContract.OldUpdateDate);
                } // end of foreach

                _log.Info("<< UpdateToMasterEmailExploit()");
            }

            public void UpdateToSlaveEmailExploit(EEContract eeContract)
            {
                if (CentralizedConfiguration.TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.EmailExploit))
                    throw new Exception("A full update is running");
                
                _log.Info(">> UpdateToSlaveEmailExploit()");

                if (!CHelper.GetMasterServer().ConfigurationSync.IsAdvancedEmailSecuritySettingsEnabled)
                {
                    _log.Info("Advanced Email Security Configuration is disabled...returning");
                    _log.Info("<< UpdateToSlaveEmailExploit()");
                    return;
                }

                TimeStampState tsState = ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.EmailExploit, 
                    eeContract.OldUpdateDate);

                _log.Info("Updating local database...");

                using (CEE_DBHandler emailexploitDBHandler = new CDBFactory(SetupType.SlaveSide).GetEmailExploitDB())
                {
                    if (!emailexploitDBHandler.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        _log.Info("<< UpdateToSlaveEmailExploit()");
                        return;
                    }
                    if (!emailexploitDBHandler.UpdateRule(eeContract.EmailExploit))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        _log.Info("<< UpdateToSlaveEmailExploit()");
                        return;
                    }
                }

                CsForceRefresh();

                _log.Info("Updating local database...SUCCESS");

                if (tsState == TimeStampState.Same)
                {
                    _log.Info("Updating local timestamp...");
                    if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.EmailExploit, eeContract.NewUpdateDate))
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                    {
                        _log.Error("Updating local timestamp...FAILED");
                    }
                }

                _log.Info("<< UpdateToSlaveEmailExploit()");
            }

            public EEContract GetEmailExploitFromMaster()
            {
                _log.Info(">> GetEmailExploitFromMaster");

                EEContract eeContract = new EEContract();

                DateTime dtCurrTimeStamp = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.EmailExploit);

                using (CEE_DBHandler emailexploitDBHandler = new CDBFactory(SetupType.SlaveSide).GetEmailExploitDB())
                {
                    emailexploitDBHandler.Init(CHelper.GetAvapicfgDBPath());

                    eeContract.EmailExploit = emailexploitDBHandler.GetEmailExploitRule();
                    eeContract.NewUpdateDate = dtCurrTimeStamp;
                }
                
                _log.Info("<< GetEmailExploitFromMaster");
                return eeContract;
            }

            #endregion

            #region Trojan

            public void UpdateToMasterTrojan(TRContract trContract)
            {
                _log.Info(">> UpdateToMasterTrojan()");

                if (!CHelper.GetMasterServer().ConfigurationSync.IsAdvancedEmailSecuritySettingsEnabled)
                {
                    _log.Info("Adavanced Mail Security Configuration is disabled...returning");
                    _log.Info("<< UpdateToMasterTrojan()");
                    return;
                }

                // Check if it is update from self
                string senderServer = trContract.SenderMachineName.ToLowerInvariant();
                string myServer = Environment.MachineName.ToLowerInvariant();
                trContract.OldUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.Trojan);

                // Not from myself, means import from slave
                if (!CHelper.IsServerNameEqualToMachineName(senderServer, myServer))
                {
                    using (CTR_DBHandler trojanDBHandler = new CDBFactory(SetupType.SlaveSide).GetTrojanDB())
                    {
                        if (!trojanDBHandler.Init(CHelper.GetAvapicfgDBPath()))
                        {
                            _log.Error("Failed to initialize database...returning");
                            return;
                        }
                        if (!trojanDBHandler.UpdateRule(trContract.Trojan))
                        {
                            _log.Error("Failed to update database with new list...returning");
                            return;
                        }
                    } // using (CTR_DBHandler trojanDBHandler = new CDBFactory(SetupType.SlaveSide).GetTrojanDB())

                    CsForceRefresh();
                    TimeStampState tsStateTR = ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.Trojan, trContract.NewUpdateDate);
                    if (tsStateTR == TimeStampState.Later)
                    {
                        _log.Info("Updating local timestamp...");
                        if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.Trojan, trContract.NewUpdateDate))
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

                // TX to other slave from master
                foreach (CentralizationHost host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
                {
                    if (CHelper.IsServerNameEqualToMachineName(host.Server, myServer))
                        continue;
                    if (CHelper.IsServerNameEqualToMachineName(host.Server, senderServer))
                        continue;

                    _log.Info("Scheduling tx for [{0}]", host.Server);
                    CMultiNodeHandler.AddEntry(
                        trContract.Trojan, 
                        Module.Trojan,
                        MultiNodeAction.Update, 
                        host.Server, 
                        trContract.NewUpdateDate,
                        trContract.OldUpdateDate);
                } // end of foreach

                _log.Info("<< UpdateToMasterTrojan()");
            }

            public void UpdateToSlaveTrojan(TRContract trContract)
            {
                if(CentralizedConfiguration.TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.Trojan))
                    throw new Exception("A full update is running");

                _log.Info(">> UpdateToSlaveTrojan()");

                if (!CHelper.GetMasterServer().ConfigurationSync.IsAdvancedEmailSecuritySettingsEnabled)
                {
                    _log.Info("Advanced Email Security Configuration is disabled...returning");
                    _log.Info("<< UpdateToSlaveTrojan()");
                    return;
                }

                TimeStampState tsState = ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.Trojan, 
                    trContract.OldUpdateDate);

                _log.Info("Updating local database...");

                using (CTR_DBHandler trojanDBHandler = new CDBFactory(SetupType.SlaveSide).GetTrojanDB())
                {
                    if (!trojanDBHandler.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        _log.Info("<< UpdateToSlaveTrojan()");
                        return;
                    }
                    if (!trojanDBHandler.UpdateRule(trContract.Trojan))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        _log.Info("<< UpdateToSlaveTrojan()");
                        return;
                    }
                }

                CsForceRefresh();

                _log.Info("Updating local database...SUCCESS");

                if (tsState == TimeStampState.Same)
                {
                    _log.Info("Updating local timestamp...");
                    if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.Trojan, trContract.NewUpdateDate))
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                    {
                        _log.Error("Updating local timestamp...FAILED");
                    }
                }

                _log.Info("<< UpdateToSlaveTrojan()");
            }

            public TRContract GetTrojanFromMaster()
            {
                _log.Info(">> GetTrojanFromMaster");

                TRContract trContract = new TRContract();

                DateTime dtCurrTimeStamp = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.Trojan);

                using (CTR_DBHandler trojanDBHandler = new CDBFactory(SetupType.SlaveSide).GetTrojanDB())
                {
                    trojanDBHandler.Init(CHelper.GetAvapicfgDBPath());

                    trContract.Trojan = trojanDBHandler.GetTrojanRule();
                    trContract.NewUpdateDate = dtCurrTimeStamp;
                }

                _log.Info("<< GetTrojanFromMaster");
                return trContract;
            }

        #endregion

            #region Downloads

            /// <summary>
            /// Downloads emailexploit patterns and update local database.
            /// </summary>
            public void InitializeEmailExploitDownload()
            {
                _log.Info(">> InitializeEmailExploitDownload()");

                if (!CHelper.GetMasterServer().ConfigurationSync.IsAdvancedEmailSecuritySettingsEnabled)
                {
                    _log.Info("Advanced Email Security Configuration is disabled...returning");
                    _log.Info("<< InitializeEmailExploitDownload()");
                    return;
                }

                // Synchronization for Full Update
                if (!CentralizedConfiguration.TrxMonitor.BeginUpdateSlave(Environment.MachineName, 
                    Module.EmailExploit) &&
                    CentralizedConfiguration.TrxMonitor.FirstTimeSyncReady)
                {
                    _log.Info("Another full update is running...returning");
                    _log.Info("<< InitializeEmailExploitDownload()");
                    return;
                }
                try
                {
                CentralizationObj masterObj = CHelper.GetMasterServer();

                _log.Info("Connecting to master server...");

                ChannelFactory<ISynchronizedConfiguration> factory = CHelper.BuildChannelFactory(masterObj.MultiNodeSetup.MasterServer, Convert.ToInt32(masterObj.MultiNodeSetup.RemotePort));
                using (WcfClientChannel<ISynchronizedConfiguration>
                    client = (WcfClientChannel<ISynchronizedConfiguration>)factory.GetClientChannel())
                {
                    ISynchronizedConfiguration channel = client.Channel;

                    DateTime dtTimeStamp = new DateTime();

                    _log.Info("Retrieving trojan...");
                    using (CEE_DBHandler emailexploitDBHandler = new CDBFactory(SetupType.SlaveSide)
                        .GetEmailExploitDB())
                    {
                        emailexploitDBHandler.Init(CHelper.GetAvapicfgDBPath());
                        EEContract contract = channel.GetEmailExploitFromMaster();
                        dtTimeStamp = contract.NewUpdateDate;
                        emailexploitDBHandler.UpdateRule(contract.EmailExploit);
                    }
                    CsForceRefresh();
                    _log.Info("Retrieving trojan...SUCCESS");

                    _log.Info("Updating local timestamp...");
                    if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.EmailExploit, dtTimeStamp))
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                    {
                        _log.Error("Updating local timestamp...FAILED");
                    }

                    _log.Info("<< InitializeEmailExploitDownload()");
                }
                }
                finally
                {
                // Synchronization for Full Update
                CentralizedConfiguration.TrxMonitor.EndUpdateSlave(Environment.MachineName, 
                    Module.EmailExploit);
                }
            }

            public void InitializeTrojanDownload()
            {
                _log.Info(">> InitializeTrojanDownload()");

                if (!CHelper.GetMasterServer().ConfigurationSync.IsAdvancedEmailSecuritySettingsEnabled)
                {
                    _log.Info("Advanced Email Security Configuration is disabled...returning");
                    _log.Info("<< InitializeTrojanDownload()");
                    return;
                }

                // Synchronization for Full Update
                if (!CentralizedConfiguration.TrxMonitor.
                    BeginUpdateSlave(Environment.MachineName, Module.Trojan) &&
                    CentralizedConfiguration.TrxMonitor.FirstTimeSyncReady)
                {
                    _log.Info("Another full update is running...returning");
                    _log.Info("<< InitializeTrojanDownload()");
                    return;
                }
                try
                {
                CentralizationObj masterObj = CHelper.GetMasterServer();

                _log.Info("Connecting to master server...");

                ChannelFactory<ISynchronizedConfiguration> factory = CHelper.BuildChannelFactory(masterObj.MultiNodeSetup.MasterServer, Convert.ToInt32(masterObj.MultiNodeSetup.RemotePort));
                using (WcfClientChannel<ISynchronizedConfiguration>
                    client = (WcfClientChannel<ISynchronizedConfiguration>)factory.GetClientChannel())
                {
                    ISynchronizedConfiguration channel = client.Channel;

                    DateTime dtTimeStamp = new DateTime();

                    _log.Info("Retrieving trojan...");
                    using (CTR_DBHandler trojanDBHandler = new CDBFactory(SetupType.SlaveSide)
                        .GetTrojanDB())
                    {
                        trojanDBHandler.Init(CHelper.GetAvapicfgDBPath());
                        TRContract contract = channel.GetTrojanFromMaster();
                        dtTimeStamp = contract.NewUpdateDate;
                        trojanDBHandler.UpdateRule(contract.Trojan);
                    }
                    CsForceRefresh();
                    _log.Info("Retrieving trojan...SUCCESS");

                    _log.Info("Updating local timestamp...");
                    if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.Trojan, dtTimeStamp))
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                    {
                        _log.Error("Updating local timestamp...FAILED");
                    }

                    _log.Info("<< InitializeTrojanDownload()");
                }
                }
                finally
                {
                    // Synchronization for Full Update
                    CentralizedConfiguration.TrxMonitor.EndUpdateSlave(Environment.MachineName, 
                        Module.Trojan);
                }
            }

            public void InitializeTicketManagerDownload()
            {
                _log.Info(">> InitializeTicketManagerDownload()");

                // Synchronization for Full Update
                if (!CentralizedConfiguration.TrxMonitor.BeginUpdateSlave(Environment.MachineName, 
                    Module.TicketManager) &&
                    CentralizedConfiguration.TrxMonitor.FirstTimeSyncReady)
                {
                    _log.Info("Another full update is running...returning");
                    _log.Info("<< InitializeTicketManagerDownload()");
                    return;
                }
                try
                {
                CentralizationObj masterObj = CHelper.GetMasterServer();

                _log.Info("Connecting to master server...");

                ChannelFactory<ISynchronizedConfiguration> factory 
                    = CHelper.BuildChannelFactory(masterObj.MultiNodeSetup.MasterServer, 
                                                    Convert.ToInt32(masterObj.MultiNodeSetup.RemotePort));
                using (WcfClientChannel<ISynchronizedConfiguration>
                    client = (WcfClientChannel<ISynchronizedConfiguration>)factory.GetClientChannel())
                {
                    DateTime dtTimeStamp;
                    List<string> syncdTickets;
                    GetSynchValues(client, out dtTimeStamp, out syncdTickets);

                    ZalriNia.ControlLists.CHelper.SetSynchedCertificates(syncdTickets);

                    _log.Info("Retrieving ticket manager...SUCCESS");
                    _log.Info("Updating local timestamp...");
                    if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.TicketManager, dtTimeStamp))
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                    {
                        _log.Error("Updating local timestamp...FAILED");
                    }

                    _log.Info("<< InitializeTicketManagerDownload()");
                }
                }
                finally
                {
                    // Synchronization for Full Update
                    CentralizedConfiguration.TrxMonitor.EndUpdateSlave(Environment.MachineName, 
                        Module.TicketManager);
                }
            }

            #endregion
        #endregion
        #region Private helper functions

        private static void GetSynchValues(WcfClientChannel<ISynchronizedConfiguration> client, 
            out DateTime dtTimeStamp, 
            out List<string> syncdTickets)
        {
            ISynchronizedConfiguration channel = client.Channel;

            // Retrieve ticket manager size from master
            int TMSizeFromMaster = channel.GetTicketManagerSizeFromMaster();

            dtTimeStamp = new DateTime();
            ChunkSize size = new ChunkSize { PageNumber = 1, PageSize = 1 };

            _log.Info("Retrieving ticket manager...");

            CTicketManagerHandler db = new CTicketManagerHandler(CHelper.GetTicketManagerPath());


            // Pulling Ticket Manager by Page Here
            // for each retrieve, update the timestamp
            syncdTickets = new List<string>();
            while ((size.PageNumber - 1) * size.PageSize < TMSizeFromMaster)
            {
                TMContract contract = channel.GetTicketManagerFromMaster(size);

                // Sync to local DB
                db.AddTicketManager(contract.CertificateID, contract.Certificate, contract.Properties);
                dtTimeStamp = contract.NewUpdateDate;

                syncdTickets.Add(contract.CertificateID);

                size.PageNumber++;
            }
        }
        #endregion
    }
}
