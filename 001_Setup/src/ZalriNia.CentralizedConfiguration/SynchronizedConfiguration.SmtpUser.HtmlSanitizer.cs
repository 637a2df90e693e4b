/*
 * Keeps SMTP user lists, HTML sanitizer settings and keyword filtering rules in step across the
 * nodes of a multi-node setup, talking to other nodes over WCF client channels. A change sent to
 * the master is written to the master's database only when it came from another machine. It is
 * then passed on to every other host except the current machine and the sender, either by direct
 * channel calls or by entries queued through CMultiNodeHandler. On a slave, an incoming change is
 * checked against the local module timestamp. If the slave is behind, it starts a full download
 * from the master on a new thread; otherwise it updates the local database, forces a configuration
 * refresh, and hands the new timestamp on. Full downloads and pushes to the master run between
 * TrxMonitor.BeginUpdateSlave and EndUpdateSlave for the htmlSanitizer module.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using ZalriNia.ControlLists;
using ZalriNia.ControlLists.ContentFiltering.ContentChecking;
using ZalriNia.ControlLists.HtmlSanitizer;
using ZalriNia.ControlLists.SmtpUser;
using ZalriNia.Logger;
using ZalriNia.Utilities.WCF;
using MEC.Configuration.Base;
using MEC.ConfigurationServices;
using MEC;
using Module = MEC.Configuration.Base.Module;

namespace ZalriNia.CentralizedConfiguration
{
    public partial class SynchronizedConfiguration : ISynchronizedConfiguration 
    {
        #region ISynchronizedConfiguration implementation

        #region SMTPUser

        /// <summary>
        /// Sends one SMTP user contract to each host in the master's multi-node list through the
        /// supplied delegate, with a new client channel for each host. Any exception for one host
        /// is caught and logged, and the loop moves on, so one unreachable node does not stop the
        /// others. methodName only affects logging.
        /// </summary>
        private void SendUpdatesMasterSmtpUser(SUContract suContract, string methodName, Action<ISynchronizedConfiguration, SUContract> modifyChannelSlaveSmtpUser, string currentMachineName, string senderMachineName)
        {
            // The host list is read again from the master server configuration on every call, so
            // changes to the node list apply to the next fan-out.
            foreach (var ch in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                // Skipping the current machine keeps this node from calling itself over WCF.
                if (CHelper.IsServerNameEqualToMachineName(ch.Server, currentMachineName))
                {
                    continue;
                }
                // Skipping the sender keeps a change from being echoed back to the node it came
                // from.
                if (CHelper.IsServerNameEqualToMachineName(ch.Server, senderMachineName))
                {
                    continue;
                }
                _log.Info("Sending update to [{0}]", ch.Server);
                _log.Info("HostURL: {0}", ch.URL);
                _log.Info("Port: {0}", ch.ConfigurationPort);
                try
                {
                    // Convert.ToInt32 throws on a non-numeric port. That happens inside the try,
                    // so such a host is logged and skipped like any other failure.
                    var factory = CHelper.BuildChannelFactory(ch.Server, Convert.ToInt32(ch.ConfigurationPort));
                    // The using block disposes each host's channel right after the single delegate
                    // call, before the next host is contacted.
                    using (var channel = factory.GetClientChannel())
                    {
                        modifyChannelSlaveSmtpUser(channel.Channel, suContract);
                    }
                }
                catch (Exception ex)
                {
                    // Only the "AddToMasterSMTPUser" caller gets the line naming the failed
                    // server; for every other methodName, only the message and full details are
                    // logged.
                    if (methodName == "AddToMasterSMTPUser")
                    {
                        _log.Error("Error while trying to send update to client [{0}]", ch.Server);
                    }
                    _log.Error("Error Message: [{0}]", ex.Message);
                    _log.Error("Full Error Details: {0}", ex.ToString());
                }
            }
        }

        #region AddToSlaveSMTPUser

        /// <summary>
        /// Slave handler for added SMTP users. All validation, timestamp and refresh logic sits in
        /// ModifySlaveSmtpUser; only the Add database delegate differs from the delete variant.
        /// </summary>
        public void AddToSlaveSMTPUser(SUContract suContract)
        {
            ModifySlaveSmtpUser(suContract, "AddToSlaveSMTPUser", (handler, list) => handler.Add(list));
        }

        #endregion

        #region DeleteFromMasterSMTPUser

        /// <summary>
        /// Master handler for SMTP user deletion. It supplies the local Delete operation, plus a
        /// per-channel delegate that calls DeleteFromSlaveSMTPUser on a remote node; this matches
        /// the delegate shape SendUpdatesMasterSmtpUser expects.
        /// </summary>
        public void DeleteFromMasterSMTPUser(SUContract suContract)
        {
            ModifyMasterSmtpUser(suContract, "DeleteFromMasterSMTPUser", (handler, smtpUsers) => handler.Delete(smtpUsers),
                                 (configuration, contract) => configuration.DeleteFromSlaveSMTPUser(contract));
        }

        #endregion

        #region DeleteFromSlaveSMTPUser

        /// <summary>
        /// Mirror of AddToSlaveSMTPUser that runs Delete on the local handler instead of Add.
        /// </summary>
        public void DeleteFromSlaveSMTPUser(SUContract suContract)
        {
            ModifySlaveSmtpUser(suContract, "DeleteFromSlaveSMTPUser", (handler, list) => handler.Delete(list));
        }

        #endregion

        #endregion

        #region IKeyPhrWCF Members

        #region Csforce Refresh

        /// <summary>
        /// Makes the configuration service pick up database changes by triggering a USN update and
        /// bumping InternalContextValue. Exceptions are logged at Info level and swallowed, so a
        /// failed refresh never turns an already-committed database write into a failed call.
        /// </summary>
        private void CsForceRefresh()
        {
            try
            {
                var conf = ConfigurationService.CreateInstance();
                conf.TriggerUSNUpdate();
                conf.InternalContextValue++;
                _log.Info("CsForceRefresh DONE");
            }
            catch (Exception ex)
            {
                _log.Info("error: CsForceRefresh" + ex);
            }
        }

        #endregion

        #region Smtp

        /// <summary>
        /// Shared slave-side path for SMTP user changes. It rejects a null contract and returns
        /// early when this node is not in SMTP mode. Otherwise it passes ModifySlave a deferred
        /// database update, InitializeSMTPUserDownload as the full-download fallback, and
        /// CsForceRefresh as the refresh step.
        /// </summary>
        private void ModifySlaveSmtpUser(SUContract suContract, string methodName, Func<CSmtpUser_DBHandler, List<SmtpUser>, bool> modifyDb)
        {
            ArgumentIsNotNull(suContract, "suContract");
            // The list count is only used in the entry log line; the SMTP-mode predicate decides
            // whether to go on.
            if (!Validate(methodName, suContract.SmtpUsers.Count, () => CHelper.IsSMTPMode(), "Slave server is not an SMTP server...skipping synchronization"))
                return;

            // Built as a closure so the database is not opened at all when ModifySlave takes the
            // full-download branch. Init with the database path runs before the add or delete.
            Func<bool> updateDatabase = () => UpdateDatabase<CSmtpUser_DBHandler>(
                methodName,
                dbFactory => dbFactory.GetSmtpUserDB(),
                handler => modifyDb(handler, suContract.SmtpUsers),
                handler => handler.Init(CHelper.GetAvapicfgDBPath()));
            ModifySlave(suContract, methodName, Module.smtpUser, updateDatabase, InitializeSMTPUserDownload, CsForceRefresh);
        }

        #endregion

        /// <summary>
        /// Logs the method entry with a size or name, then runs the predicate. On false it logs the
        /// reason and the exit marker and returns false, so callers can just return. The string
        /// overload does the same but logs a rule display name.
        /// </summary>
        private static bool Validate(string methodName, int listSize, Func<bool> validate, string errorMessage)
        {
            _log.Info(">> {0}(List size [{1}])", methodName, listSize);
            if (!validate())
            {
                _log.Info(errorMessage);
                _log.Info("<< {0}()", methodName);
                return false;
            }
            return true;
        }
        private static bool Validate(string methodName, string displayName, Func<bool> validate, string errorMessage)
        {
            _log.Info(">> {0}(Rule Name [{1}])", methodName, displayName);
            if (!validate())
            {
                _log.Info(errorMessage);
                _log.Info("<< {0}()", methodName);
                return false;
            }
            return true;
        }
                

        /// <summary>
        /// Opens a handler of type T from a Slave-type CDBFactory, initialises it, then applies the
        /// change. The using block disposes the handler on every path. A false from either step is
        /// logged with the exit marker and returns false. Exceptions are not caught here and reach
        /// the caller.
        /// </summary>
        private static bool UpdateDatabase<T>(string methodName, Func<CDBFactory, T> createDb, Func<T, bool> modifyDb, Func<T, bool> initDbPath) where T : IDisposable
        {
            _log.Info("Updating local database...");
            using (var db = createDb(new CDBFactory(SetupType.Slave)))
            {
                if (!initDbPath(db))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< {0}()", methodName);
                    return false;
                }

                if (!modifyDb(db))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< {0}()", methodName);
                    return false;
                }
            }
            return true;
        }

        #region Support methods

        /// <summary>
        /// Core incremental-update step for a slave. It compares the module's local timestamp with
        /// the contract's OldUpdateDate, the timestamp the sender based its change on. When the
        /// result is SmallerThanOld, the change is not applied; a full download is started instead.
        /// </summary>
        private static void ModifySlave(BaseCentralizationContract baseContract, string methodName, Module module, Func<bool> updateDataBase,
                                        ThreadStart threadMethod, Action configureServiceRefresh = null)
        {
            // The contract's OldUpdateDate is the reference point here; NewUpdateDate is only used
            // after the database write succeeds.
            var state = ControlLists.CHelper.GetTimeStampState(module, baseContract.OldUpdateDate);
            if (state == TimeStampState.SmallerThanOld)
            {
                _log.Warn("Local timestamp is smaller then the old timestamp...forcing a full download.");
                _log.Info("<< {0}()", methodName);
                // The download runs on a new thread wrapped by LogDownloadFailure, and the method
                // returns at once, so the incoming call does not wait for the whole download.
                var thread = new Thread(() => LogDownloadFailure(threadMethod));
                thread.Start();
                return;
            }

            // On failure UpdateDatabase has already logged the exit marker, so the method returns
            // without a refresh or a timestamp update.
            if (!updateDataBase())
                return;

            // The refresh is optional, because the parameter defaults to null; the SMTP path
            // always supplies CsForceRefresh.
            if (configureServiceRefresh != null)
            {
                configureServiceRefresh();
            }
            
            _log.Info("Updating local database...SUCCESS");
            // Passes the computed state, EqualToOld as the reference state, the module and the
            // contract's NewUpdateDate to LogUpdateTimeStamp.
            LogUpdateTimeStamp(state, TimeStampState.EqualToOld, module, baseContract.NewUpdateDate);
            _log.Info("<< {0}()", methodName);
        }

        #endregion

        #region HtmlSanitizer

        #region InitializeHtmlSanitizerDownload

        /// <summary>
        /// Pulls the full HTML sanitizer settings from the master and replaces the local copy. It
        /// returns early when Advanced Email Security is disabled on the master config. It also
        /// returns early when BeginUpdateSlave fails, but only once FirstTimeSyncReady is true;
        /// before that, it goes ahead anyway.
        /// </summary>
        public void InitializeHtmlSanitizerDownload()
        {
            _log.Info(">> InitializeHtmlSanitizerDownload()");
            var master = CHelper.GetMasterServer();
            if (!master.ConfigurationSync.IsAdvancedEmailSecuritySettingsEnabled)
            {
                _log.Info("Advanced Email Security is disabled...returning");
                _log.Info("<< InitializeHtmlSanitizerDownload()");
                return;
            }

            // These early returns happen before the try, so EndUpdateSlave is called only on runs
            // that got past this check.
            if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.htmlSanitizer) && TrxMonitor.FirstTimeSyncReady)
            {
                _log.Info("Another full update is running...returning");
                _log.Info("<< InitializeHtmlSanitizerDownload()");
                return;
            }

            try
            {
            var masterServer = CHelper.GetMasterServer();
            _log.Info("Connecting to master server...");
            // Connects to the host named in MultiNodeSetup.MasterServer on its RemotePort, not to
            // the entries of the HostNames list used for fan-out.
            var factory = CHelper.BuildChannelFactory(masterServer.MultiNodeSetup.MasterServer, Convert.ToInt32(masterServer.MultiNodeSetup.RemotePort));
            using (var channel = factory.GetClientChannel())
            {
                var proxy = channel.Channel;
                // Starts as DateTime.MinValue and is replaced by the master's timestamp inside the
                // database block. If the remote call throws, the exception leaves the method after
                // the finally ends the transaction.
                var newUpdateTime = new DateTime();
                _log.Info("Retrieving html sanitizer settings...");
                using (var dbHandler = new CDBFactory(SetupType.Slave).GetHtmlSanitizerDB())
                {
                    dbHandler.Init(CHelper.GetAvapicfgDBPath());

                    // This remote call runs GetHtmlSanitizerFromMaster on the master, which
                    // returns its options together with its current module timestamp.
                    var html = proxy.GetHtmlSanitizerFromMaster();
                    dbHandler.UpdateSanitizerSettings(html.SanitizerOptions);
                    newUpdateTime = html.NewUpdateDate;
                }
                // The refresh runs after the database handler has been disposed, so the service
                // reloads settings that are already written.
                CsForceRefresh();
                _log.Info("Retrieving html sanitizer settings...SUCCESS");
                _log.Info("Updating local timestamp...");
                // The local timestamp is set to the master's value without any state comparison,
                // because a full download replaces the settings outright.
                if (ControlLists.CHelper.UpdateLocalTimestamp(Module.htmlSanitizer, newUpdateTime))
                {
                    _log.Info("Updating local timestamp...SUCCESS");
                }
                else
                {
                    _log.Error("Updating local timestamp...FAILED");
                }

                _log.Info("<< InitializeHtmlSanitizerDownload()");
            }
            }
            finally
            {
                TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.htmlSanitizer);
            }
        }

        #endregion

        #region GetHtmlSanitizerFromMaster

        /// <summary>
        /// Serves the master's side of a full download. The module timestamp is captured before the
        /// options are read, and both are returned in one contract.
        /// </summary>
        public HtmlSanitizerObjContract GetHtmlSanitizerFromMaster()
        {
            _log.Info(">> GetHtmlSanitizerFromMaster");
            var x = new HtmlSanitizerObjContract { NewUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.htmlSanitizer) };
            using (var dbHandler = new CDBFactory(SetupType.Slave).GetHtmlSanitizerDB())
            {
                dbHandler.Init(CHelper.GetAvapicfgDBPath());
                x.SanitizerOptions = dbHandler.GetSanitizerOptions();
            }
            _log.Info("<< GetHtmlSanitizerFromMaster");
            return x;
        }

        #endregion

        #region UpdateToMasterHtmlSanitizerSettings

        /// <summary>
        /// Master entry point for a settings change pushed by a node. Machine names are lowercased
        /// before comparison. If the local database update fails, the method returns before
        /// scheduling anything, so no other node receives the change.
        /// </summary>
        public void UpdateToMasterHtmlSanitizerSettings(HtmlSanitizerObjContract contract)
        {
            _log.Info(">> UpdateToMasterHtmlSanitizerSettings");
            var master = CHelper.GetMasterServer();
            if (!master.ConfigurationSync.IsAdvancedEmailSecuritySettingsEnabled)
            {
                _log.Info("Advanced Html Sanitizer is disabled...returning");
                _log.Info("<< UpdateToMasterHtmlSanitizerSettings()");
                return;
            }

            var senderServer = contract.SenderMachineName.ToLowerInvariant();
            var currentMachineName = Environment.MachineName.ToLowerInvariant();
            // Overwrites the contract's OldUpdateDate with the master's current timestamp. Queued
            // slave updates are then checked against the master's state, not the sender's.
            contract.OldUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.htmlSanitizer);

            // if sender server is not the same as the current server, update local db
            if (!CHelper.IsServerNameEqualToMachineName(senderServer, currentMachineName))
            {
                using (var dbHandler = new CDBFactory(SetupType.Slave).GetHtmlSanitizerDB())
                {
                    if (!dbHandler.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }
                    if (!dbHandler.UpdateSanitizerSettings(contract.SanitizerOptions))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                }

                CsForceRefresh();

                // The local timestamp moves to the contract's NewUpdateDate only when
                // GetTimeStampState reports SmallerThanOld against that date; any other state
                // leaves it unchanged.
                var state = ControlLists.CHelper.GetTimeStampState(Module.htmlSanitizer, contract.NewUpdateDate);
                if (state == TimeStampState.SmallerThanOld)
                {
                    _log.Info("Updating local timestamp...");
                    if (ControlLists.CHelper.UpdateLocalTimestamp(Module.htmlSanitizer, contract.NewUpdateDate))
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
            // send update to other slave servers
            foreach (var ch in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (CHelper.IsServerNameEqualToMachineName(ch.Server, currentMachineName))
                {
                    continue;
                }
                if (CHelper.IsServerNameEqualToMachineName(ch.Server, senderServer))
                {
                    continue;
                }
                _log.Info("Scheduling tx for [{0}]", ch.Server);
                // Instead of calling hosts directly like the SMTP fan-out, it queues one Modify
                // entry for each remaining host, carrying the options and both update dates.
                CMultiNodeHandler.AddEntry(contract.SanitizerOptions,
                    Module.htmlSanitizer, MultiNodeAction.Modify, ch.Server,
                    contract.NewUpdateDate, contract.OldUpdateDate);
            }
            _log.Info("<< UpdateToMasterHtmlSanitizerSettings()");
        }

        #endregion

        #region SendLocalHtmlSanitizerToMaster

        /// <summary>
        /// Pushes this node's sanitizer options and its local module timestamp (as NewUpdateDate)
        /// to the master's UpdateToMasterHtmlSanitizerSettings. It uses the same feature gate and
        /// TrxMonitor bracket as the full download.
        /// </summary>
        public void SendLocalHtmlSanitizerToMaster()
        {
            _log.Info(">> SendLocalHtmlSanitizerToMaster()");
            var master = CHelper.GetMasterServer();
            if (!master.ConfigurationSync.IsAdvancedEmailSecuritySettingsEnabled)
            {
                _log.Info("Advanced Email Security is disabled...returning");
                _log.Info("<< SendLocalHtmlSanitizerToMaster()");
                return;
            }

            if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.htmlSanitizer) && TrxMonitor.FirstTimeSyncReady)
            {
                _log.Info("Another full update is running...returning");
                _log.Info("<< SendLocalHtmlSanitizerToMaster()");
                return;
            }

            try
            {
            var masterServer = CHelper.GetMasterServer();
            _log.Info("Connecting to master server...");
            var factory = CHelper.BuildChannelFactory(masterServer.MultiNodeSetup.MasterServer, Convert.ToInt32(masterServer.MultiNodeSetup.RemotePort));
            using (var channel = factory.GetClientChannel())
            {
                var proxy = channel.Channel;
                using (var dbHandler = new CDBFactory(SetupType.Slave).GetHtmlSanitizerDB())
                {
                    // Errors while reading or sending are logged here and not rethrown. Errors
                    // while building the channel go past this catch and leave the method after the
                    // finally.
                    try
                    {
                        dbHandler.Init(CHelper.GetAvapicfgDBPath());
                        var contract = new HtmlSanitizerObjContract { SanitizerOptions = dbHandler.GetSanitizerOptions(), NewUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.htmlSanitizer) };
                        proxy.UpdateToMasterHtmlSanitizerSettings(contract);
                    }
                    catch (Exception e)
                    {
                        _log.Error("Error while Html sanitizer options to master. Error Message: {0}", e.Message);
                        _log.Error("Full Error Details: {0}", e.ToString());
                    }
                }
            }
            _log.Info("<< SendLocalHtmlSanitizerToMaster()");
            }
            finally
            {
                TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.htmlSanitizer);
            }
        }

        #endregion

        #region UpdateToSlaveHtmlSanitizerSettings

        /// <summary>
        /// Slave handler for an incremental sanitizer change. It follows the same timestamp logic
        /// as ModifySlave, written inline.
        /// </summary>
        public void UpdateToSlaveHtmlSanitizerSettings(HtmlSanitizerObjContract acfContract)
        {
            // Throws rather than returning while a full update is running, so the calling node
            // sees a failed call instead of a silent skip.
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.htmlSanitizer))
            {
                throw new Exception("A full update is running");
            }
            // Reads SanitizerOptions.ID for logging before the feature gate, so the options must
            // be present even when the feature is disabled.
            _log.Info(">> UpdateToSlaveHtmlSanitizerSettings(Rule ID [{0}])", acfContract.SanitizerOptions.ID);
            if (!CHelper.GetMasterServer().ConfigurationSync.IsAdvancedEmailSecuritySettingsEnabled)
            {
                _log.Info("Advanced Email Security is disabled...returning");
                _log.Info("<< UpdateToSlaveHtmlSanitizerSettings()");
                return;
            }

            var state = ControlLists.CHelper.GetTimeStampState(Module.htmlSanitizer, acfContract.OldUpdateDate);
            if (state == TimeStampState.SmallerThanOld)
            {
                _log.Warn("Local timestamp is smaller then the old timestamp...forcing a full download.");
                _log.Info("<< UpdateToSlaveHtmlSanitizerSettings()");
                // The fallback download, InitializeHtmlSanitizerDownload, takes its own TrxMonitor
                // bracket on the new thread.
                var thread = new Thread(() => LogDownloadFailure(InitializeHtmlSanitizerDownload));
                thread.Start();
                return;
            }
            
            _log.Info("Updating local database...");
            using (var dbHandler = new CDBFactory(SetupType.Slave).GetHtmlSanitizerDB())
            {
                if (!dbHandler.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< UpdateToSlaveHtmlSanitizerSettings()");
                    return;
                }

                if (!dbHandler.UpdateSanitizerSettings(acfContract.SanitizerOptions))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< UpdateToSlaveHtmlSanitizerSettings()");
                    return;
                }
            }
            
            CsForceRefresh();
            _log.Info("Updating local database...SUCCESS");
            // The database write happens for any state other than SmallerThanOld, but the
            // timestamp advances only on EqualToOld. If the local timestamp is already past
            // OldUpdateDate, the settings are written and the timestamp is left as it is.
            if (state == TimeStampState.EqualToOld)
            {
                _log.Info("Updating local timestamp...");
                if (ControlLists.CHelper.UpdateLocalTimestamp(Module.htmlSanitizer, acfContract.NewUpdateDate))
                {
                    _log.Info("Updating local timestamp...SUCCESS");
                }
                else
                {
                    _log.Error("Updating local timestamp...FAILED");
                }
            }

            _log.Info("<< UpdateToSlaveHtmlSanitizerSettings()");
        }

        #endregion

        #endregion

        #region Keyword Filtering

        #region GetKeywordFilteringSizeFromMaster

        /// <summary>
        /// Returns the keyword filtering rule count so a caller can plan paged requests. The result
        /// is 0 both when the feature is disabled and when database Init fails, so 0 does not mean
        /// the rule set is empty.
        /// </summary>
        public int GetKeywordFilteringSizeFromMaster()
        {
            _log.Info(">> GetKeywordFilteringSizeFromMaster()");
            var master = CHelper.GetMasterServer();
            if (!master.ConfigurationSync.IsKeywordFilteringEnabled)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info("<< GetKeywordFilteringSizeFromMaster()");
                return 0;
            }
            int size = 0;
            using (var dbHandler = new CDBFactory(SetupType.Slave).GetKeywordFilteringDB())
            {
                if (dbHandler.Init(CHelper.GetAvapicfgDBPath()))
                {
                    size = dbHandler.GetNumberOfKeywordFilteringRules();
                }
            }
            _log.Info("Keyword Filtering Size [{0}]", size);
            _log.Info("<< GetKeywordFilteringSizeFromMaster()");
            return size;
        }

        #endregion

        #region GetKeywordFilteringFromMaster

        /// <summary>
        /// Returns one page of keyword filtering rules. The page number and size are passed
        /// straight to the database handler. The module timestamp is captured before the page is
        /// read.
        /// </summary>
        public KFContract GetKeywordFilteringFromMaster(ChunkSize cs)
        {
            _log.Info(">> GetKeywordFilteringFromMaster");
            _log.Info("Requesting Page [{0}]", cs.PageNumber);
            _log.Info("Page Size [{0}]", cs.PageSize);
            var x = new KFContract { NewUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.keywordFiltering) };
            using (var dbHandler = new CDBFactory(SetupType.Slave).GetKeywordFilteringDB())
            {
                dbHandler.Init(CHelper.GetAvapicfgDBPath());
                x.ContentRule = dbHandler.GetKeywordFilteringRule(cs.PageNumber, cs.PageSize);
            }
            _log.Info("<< GetKeywordFilteringFromMaster");
            return x;
        }

        #endregion

        #region AddToMasterKeywordFilteringRule

        /// <summary>
        /// Master handler for a new keyword filtering rule. It passes MultiNodeAction.Add and a
        /// delegate that calls AddRule to ModifyMasterKeywordFilteringRule.
        /// </summary>
        public void AddToMasterKeywordFilteringRule(KFContract kfContract)
        {
            ModifyMasterKeywordFilteringRule(kfContract, "AddToMasterKeywordFilteringRule", MultiNodeAction.Add,
                                             (dbHandler, contentChecking) => dbHandler.AddRule(contentChecking));
        }

        #endregion

        #endregion

        #endregion

        #endregion
    }
}
