/*
 * Applies keyword-filtering changes (content rules, attachments and subjects) to the local
 * configuration database and passes them on to the other nodes of a multi-node setup. The
 * master-side methods write the change locally unless the sender is this machine, then force a
 * refresh. They then queue one CMultiNodeHandler entry for each configured host other than this
 * machine and the sender. The slave-side methods throw while a full update is running. For rule
 * changes, they also compare the local timestamp with the contract's OldUpdateDate and start a
 * full download on a new thread when this node is behind. Every public path first checks the
 * master's IsKeywordFilteringEnabled flag and returns when it is off.
 */
using System;
using System.Data;
using System.Threading;
using ZalriNia.ControlLists;
using ZalriNia.ControlLists.ContentFiltering.ContentChecking;
using MEC.Configuration.Base;
using MEC.Configuration.Base.ContentFilteringRules;

namespace ZalriNia.CentralizedConfiguration
{
    /// <summary>
    /// Class that implements the SynchronizedConfiguration interface.
    /// </summary>
    public partial class SynchronizedConfiguration
    {
        /// <summary>
        /// Holds the master-side flow for one rule change, with the database operation passed in as
        /// modifyRule. The callback receives the initialized handler and kfContract.ContentRule and
        /// must return false on failure. methodName is used only in the entry and exit log lines.
        /// multiNodeAction is the action queued for the other hosts.
        /// UpdateToMasterKeywordFilteringRule calls this helper with UpdateRule and
        /// MultiNodeAction.Update.
        /// </summary>
        void ModifyMasterKeywordFilteringRule(KFContract kfContract, string methodName, MultiNodeAction multiNodeAction, Func<CContCheck_DBHandler, ContentChecking, bool> modifyRule)
        {
            // The guard comes before the first log line because that line dereferences
            // kfContract.ContentRule.
            if (kfContract == null)
            {
                throw new ArgumentNullException("kfContract");
            }

            _log.Info(string.Format(">> {0}(Rule Name [{1}])", methodName, kfContract.ContentRule.DisplayName));

            // If the keyword filtering is disabled in the master, don't do anything.
            if (!CHelper.GetMasterServer().ConfigurationSync.IsKeywordFilteringEnabled)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info(string.Format("<< {0}()", methodName));
                return;
            }

            // Both names are lower-cased with the invariant culture, so the comparisons below do
            // not depend on the letter case of either name or on the current culture.
            var cSenderMachineName = kfContract.SenderMachineName.ToLowerInvariant();
            var cMachineName = Environment.MachineName.ToLowerInvariant();
            // OldUpdateDate is overwritten with this node's current timestamp before any database
            // change. This also happens when the local write is skipped, so every entry queued
            // below carries the timestamp as it stood before this change.
            kfContract.OldUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.KeywordFiltering);
            // When the sender is this machine, the local write, refresh and timestamp update are
            // skipped, but the fan-out loop further down still runs.
            if (!CHelper.IsServerNameEqualToMachineName(cSenderMachineName, cMachineName))
            {
                using (var cCCH = new CDBFactory(SetupType.Master).GetKeywordFilteringDB())
                {
                    // A failed Init, or a false result from modifyRule, returns before the fan-out
                    // loop, so no other host is scheduled for this change. The using block still
                    // disposes the handler on those early returns.
                    if (!cCCH.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    if (!modifyRule(cCCH, kfContract.ContentRule))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                }
                
                // Runs only after a successful write, and after the handler's using block has
                // ended.
                CsForceRefresh();

                // The state compares the local timestamp with NewUpdateDate, and the timestamp
                // moves only when the local one is Smaller, so it never goes backwards. For
                // example, local T5 and new T7 gives Smaller, and the timestamp is set to T7.
                // Local T7 gives Equals, and nothing changes.
                var currentState = ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.KeywordFiltering, kfContract.NewUpdateDate);
                if (currentState == TimeStampState.Smaller)
                {
                    _log.Info("Updating local timestamp...");
                    // A failed timestamp update is only logged, and the change is still sent to
                    // the other hosts.
                    if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.KeywordFiltering, kfContract.NewUpdateDate))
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

            // Each host is skipped if it matches this machine or the sender. For example, with
            // hosts A, B and C, this machine A and sender B, only C is queued. If the sender is
            // this machine, every host except this one is queued.
            foreach (CentralizationHost cHost in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (!CHelper.IsServerNameEqualToMachineName(cHost.Server, cMachineName) &&
                    !CHelper.IsServerNameEqualToMachineName(cHost.Server, cSenderMachineName))
                {
                    _log.Info("Scheduling tx for [{0}]", cHost.Server);
                    // The entry takes the rule, module, action and target server, followed by
                    // NewUpdateDate and then the OldUpdateDate that was overwritten above.
                    CMultiNodeHandler.AddEntry(kfContract.ContentRule, Module.KeywordFiltering, multiNodeAction, cHost.Server, kfContract.NewUpdateDate, kfContract.OldUpdateDate);
                }
            }

            _log.Info(string.Format("<< {0}()", methodName));
        }

        #region Synchronized configuration interface implementation

        /// <summary>
        /// Adds rule to the keyword filtering database for this slave.
        /// </summary>
        /// <param name="kfContract">Rule to add.</param>
        public void AddToSlaveKeywordFilteringRule(KFContract kfContract)
        {
            // Slave-side methods throw here instead of returning quietly, so the caller sees the
            // rejection. The check runs before logging and before the enabled flag is read.
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.KeywordFiltering))
            {
                throw new Exception("A full update is running");
            }
            
            _log.Info(">> AddToSlaveKeywordFilteringRule(Rule Name [{0}])", kfContract.ContentRule.DisplayName);

            // If the keyword filtering is disabled in the master, don't do anything.
            if (!CHelper.GetMasterServer().ConfigurationSync.IsKeywordFilteringEnabled)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info("<< AddToSlaveKeywordFilteringRule()");
                return;
            }

            // Check if the local timestamp is smaller then the old one...this could happen if a slave is down while the master is changed.
            // In this case, the slave will download the full configuration...and won't get the master update.
            var timeStampState = ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.KeywordFiltering, kfContract.OldUpdateDate);
            // The local timestamp is compared with OldUpdateDate, the state the change was based
            // on. Smaller means this node missed earlier changes. Equals means it is exactly at
            // that state. Any other state means the rule is still written, but the timestamp is
            // left alone. For example, with old T5 and new T6: local T3 starts a full download;
            // local T5 applies the change and moves to T6; local T6 applies it and stays at T6.
            if (timeStampState == TimeStampState.Smaller)
            {
                _log.Warn("Local timestamp is smaller then the old timestamp...forcing a full download.");
                _log.Info("<< AddToSlaveKeywordFilteringRule()");
                // The download runs on its own thread, wrapped by LogDownloadFailure, so this call
                // returns at once. The rule in this contract is not written in this branch.
                var cThread = new Thread(() => LogDownloadFailure(InitializeKeywordFilteringDownload));
                cThread.Start();
                return;
            }

            _log.Info("Updating local database...");
            using (var cCCH = new CDBFactory(SetupType.Master).GetKeywordFilteringDB())
            {
                // Init failure returns before the refresh and the timestamp step, so the local
                // timestamp still reflects the state before this change.
                if (!cCCH.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< AddToSlaveKeywordFilteringRule()");
                    return;
                }
                
                // When AddRule fails, this method also returns without refreshing or touching the
                // timestamp.
                if (!cCCH.AddRule(kfContract.ContentRule))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< AddToSlaveKeywordFilteringRule()");
                    return;
                }
            }
            
            // The refresh comes after the handler has been disposed and before the timestamp step.
            // It runs whether or not the timestamp will move.
            CsForceRefresh();
            _log.Info("Updating local database...SUCCESS");

            // Only update local timestamp if equals
            if (timeStampState == TimeStampState.Equals)
            {
                // This runs only in the Equals state. A local timestamp already past OldUpdateDate
                // keeps its newer value, even though the rule was applied.
                _log.Info("Updating local timestamp...");
                if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.KeywordFiltering, kfContract.NewUpdateDate))
                {
                    _log.Info("Updating local timestamp...SUCCESS");
                }
                else
                {
                    _log.Error("Updating local timestamp...FAILED");
                }
            }

            _log.Info("<< AddToSlaveKeywordFilteringRule()");
        }

        /// <summary>
        /// Replaces rule in the keyword filtering database for each of the slaves.
        /// </summary>
        /// <param name="kfContract">Rule to replace (old rule as well as new one).</param>
        public void UpdateToMasterKeywordFilteringRule(KFContract kfContract)
        {
            // The lambda only forwards to UpdateRule. The shared helper supplies the null check,
            // the sender comparison, the timestamp handling and the fan-out with
            // MultiNodeAction.Update.
            ModifyMasterKeywordFilteringRule(kfContract, "UpdateToMasterKeywordFilteringRule", MultiNodeAction.Update,
                (CContCheck_DBHandler dbHandler, ContentChecking contentChecking) => dbHandler.UpdateRule(contentChecking));
        }

        /// <summary>
        /// Updates the keyword filtering database for this slave.
        /// </summary>
        /// <param name="kfContract">Rule to replace (old rule as well as new one).</param>
        public void UpdateToSlaveKeywordFilteringRule(KFContract kfContract)
        {
            // The steps match AddToSlaveKeywordFilteringRule: the full-update check, the enabled
            // flag, the timestamp state against OldUpdateDate, the local write, the refresh and
            // the conditional timestamp move. The only difference is that the rule is written with
            // UpdateRule.
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.KeywordFiltering))
            {
                throw new Exception("A full update is running");
            }

            _log.Info(">> UpdateToSlaveKeywordFilteringRule(Rule Name [{0}])", kfContract.ContentRule.DisplayName);
            
            // If the keyword filtering is disabled in the master, don't do anything.
            if (!CHelper.GetMasterServer().ConfigurationSync.IsKeywordFilteringEnabled)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info("<< UpdateToSlaveKeywordFilteringRule()");
                return;
            }

            // Check if the local timestamp is smaller then the old one...this could happen if a slave is down while the master is changed.
            // In this case, the slave will download the full configuration...and won't get the master update.
            var timeStampState = ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.KeywordFiltering, kfContract.OldUpdateDate);
            // A Smaller state starts the background full download and skips the UpdateRule call
            // below.
            if (timeStampState == TimeStampState.Smaller)
            {
                _log.Warn("Local timestamp is smaller then the old timestamp...forcing a full download.");
                _log.Info("<< UpdateToSlaveKeywordFilteringRule()");
                var cThread = new Thread(() => LogDownloadFailure(InitializeKeywordFilteringDownload));
                cThread.Start();
                return;
            }

            _log.Info("Updating local database...");
            using (var cCCH = new CDBFactory(SetupType.Master).GetKeywordFilteringDB())
            {
                if (!cCCH.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< UpdateToSlaveKeywordFilteringRule()");
                    return;
                }
                
                // When UpdateRule fails, the method returns before the refresh, and the local
                // timestamp is left at its previous value.
                if (!cCCH.UpdateRule(kfContract.ContentRule))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< UpdateToSlaveKeywordFilteringRule()");
                    return;
                }
            }

            CsForceRefresh();
            _log.Info("Updating local database...SUCCESS");

            // Only update local timestamp if equals
            if (timeStampState == TimeStampState.Equals)
            {
                // Only a local timestamp exactly equal to OldUpdateDate is advanced to
                // NewUpdateDate.
                _log.Info("Updating local timestamp...");
                if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.KeywordFiltering, kfContract.NewUpdateDate))
                {
                    _log.Info("Updating local timestamp...SUCCESS");
                }
                else
                {
                    _log.Error("Updating local timestamp...FAILED");
                }
            }

            _log.Info("<< UpdateToSlaveKeywordFilteringRule()");
        }

        /// <summary>
        /// Deletes the specified rule from the keyword filtering database for each of the slaves.
        /// </summary>
        /// <param name="kfContract">Rule to delete.</param>
        public void DeleteFromMasterKeywordFilteringRule(KFContract kfContract)
        {
            // Follows the same steps as ModifyMasterKeywordFilteringRule, written inline, with
            // DeleteRule as the database operation and MultiNodeAction.Delete as the queued
            // action.
            _log.Info(">> DeleteFromMasterKeywordFilteringRule(Rule Name [{0}])", kfContract.ContentRule.DisplayName);

            // If the keyword filtering is disabled in the master, don't do anything.
            if (!CHelper.GetMasterServer().ConfigurationSync.IsKeywordFilteringEnabled)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info("<< DeleteFromMasterKeywordFilteringRule()");
                return;
            }

            var cSenderMachineName = kfContract.SenderMachineName.ToLowerInvariant();
            var cMachineName = Environment.MachineName.ToLowerInvariant();
            // The pre-change timestamp is captured into OldUpdateDate before the delete, and it is
            // queued to the other hosts even when the sender is this machine.
            kfContract.OldUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.KeywordFiltering);
            if (!CHelper.IsServerNameEqualToMachineName(cSenderMachineName, cMachineName))
            {
                using (var cCCH = new CDBFactory(SetupType.Master).GetKeywordFilteringDB())
                {
                    // Returning here, or after a failed DeleteRule, skips the fan-out loop, so the
                    // other hosts receive nothing.
                    if (!cCCH.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    if (!cCCH.DeleteRule(kfContract.ContentRule))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                    _log.Info("Successfully deleted from local db");
                }
                // The refresh runs after the delete has succeeded and the handler has been
                // disposed.
                CsForceRefresh();

                var currentState = ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.KeywordFiltering, kfContract.NewUpdateDate);
                // The local timestamp is raised to NewUpdateDate only if it is behind it. An equal
                // or later local timestamp stays as it is.
                if (currentState == TimeStampState.Smaller)
                {
                    _log.Info("Updating local timestamp...");
                    if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.KeywordFiltering, kfContract.NewUpdateDate))
                    {
                        _log.Info("Updating local timestamp...SUCCESS");
                    }
                    else
                    {
                        _log.Error("Updating local timestamp...FAILED");
                    }
                }
            }

            // The same exclusion as the other master methods applies: hosts matching this machine
            // or the sender are skipped, and every remaining host gets one Delete entry.
            foreach (CentralizationHost cHost in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (!CHelper.IsServerNameEqualToMachineName(cHost.Server, cMachineName) &&
                    !CHelper.IsServerNameEqualToMachineName(cHost.Server, cSenderMachineName))
                {
                    _log.Info("Scheduling tx for [{0}]", cHost.Server);
                    CMultiNodeHandler.AddEntry(kfContract.ContentRule, Module.KeywordFiltering, MultiNodeAction.Delete, cHost.Server, kfContract.NewUpdateDate, kfContract.OldUpdateDate);
                }
            }

            _log.Info("<< DeleteFromMasterKeywordFilteringRule()");
        }

        /// <summary>
        /// Deletes the rule from the keyword filtering database for this slave.
        /// </summary>
        /// <param name="kfContract">Rule to delete.</param>
        public void DeleteFromSlaveKeywordFilteringRule(KFContract kfContract)
        {
            // Slave-side delete: the same guard, timestamp comparison and conditional timestamp
            // move as the other slave rule methods, with DeleteRule as the database operation.
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.KeywordFiltering))
            {
                throw new Exception("A full update is running");
            }

            _log.Info(">> DeleteFromSlaveKeywordFilteringRule(Rule Name [{0}])", kfContract.ContentRule.DisplayName);

            // If the keyword filtering is disabled in the master, don't do anything.
            if (!CHelper.GetMasterServer().ConfigurationSync.IsKeywordFilteringEnabled)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info("<< DeleteFromSlaveKeywordFilteringRule()");
                return;
            }

            // Check if the local timestamp is smaller then the old one...this could happen if a slave is down while the master is changed.
            // In this case, the slave will download the full configuration...and won't get the master update.
            var timeStampState = ZalriNia.ControlLists.CHelper.GetTimeStampState(Module.KeywordFiltering, kfContract.OldUpdateDate);
            // When this node is behind OldUpdateDate, the delete is not applied locally, and a
            // background full download is started instead.
            if (timeStampState == TimeStampState.Smaller)
            {
                _log.Warn("Local timestamp is smaller then the old timestamp...forcing a full download.");
                _log.Info("<< DeleteFromSlaveKeywordFilteringRule()");
                var cThread = new Thread(() => LogDownloadFailure(InitializeKeywordFilteringDownload));
                cThread.Start();
                return;
            }

            _log.Info("Updating local database...");
            using (var cCCH = new CDBFactory(SetupType.Master).GetKeywordFilteringDB())
            {
                if (!cCCH.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< DeleteFromSlaveKeywordFilteringRule()");
                    return;
                }

                // A failed DeleteRule returns without a refresh or a timestamp change.
                if (!cCCH.DeleteRule(kfContract.ContentRule))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< DeleteFromSlaveKeywordFilteringRule()");
                    return;
                }
            }

            CsForceRefresh();
            _log.Info("Updating local database...SUCCESS");

            // Only update local timestamp if equals
            if (timeStampState == TimeStampState.Equals)
            {
                // The timestamp moves only from exactly OldUpdateDate to NewUpdateDate.
                _log.Info("Updating local timestamp...");
                if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.KeywordFiltering, kfContract.NewUpdateDate))
                {
                    _log.Info("Updating local timestamp...SUCCESS");
                }
                else
                {
                    _log.Error("Updating local timestamp...FAILED");
                }
            }

            _log.Info("<< DeleteFromSlaveKeywordFilteringRule()");
        }

        /// <summary>
        /// Adds attachment to the keyword filtering database for each of the slaves.
        /// </summary>
        /// <param name="kfaContract">Attachment to add.</param>
        public void AddToMasterKeywordFilteringAttachment(KFAttContract kfaContract)
        {
            // Master-side attachment add. Unlike the rule methods, it reads and writes no
            // keyword-filtering timestamps.
            _log.Info(">> AddToMasterKeywordFilteringAttachment(Rule Name [{0}])", kfaContract.Attachment.RuleDisplayName);

            // If the keyword filtering is disabled in the master, don't do anything.
            if (!CHelper.GetMasterServer().ConfigurationSync.IsKeywordFilteringEnabled)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info("<< AddToMasterKeywordFilteringAttachment()");
                return;
            }

            //Set attachment ID = 0, we do this on the slaves because we don't know the state of the local DB on the caller
            kfaContract.Attachment.ID = 0;

            // The ID reset above happens before both the local write and the fan-out. The
            // attachment handed to AddEntry is this same object, carrying ID 0.
            var cSenderMachineName = kfaContract.SenderMachineName.ToLowerInvariant();
            var cMachineName = Environment.MachineName.ToLowerInvariant();
            // When the sender is this machine, the local AddAttachment and refresh are skipped,
            // and only the other hosts are scheduled.
            if (!CHelper.IsServerNameEqualToMachineName(cSenderMachineName, cMachineName))
            {
                using (var cCCH = new CDBFactory(SetupType.Master).GetKeywordFilteringDB())
                {
                    // A failed Init or AddAttachment returns before the fan-out, so no host is
                    // queued.
                    if (!cCCH.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    if (!cCCH.AddAttachment(kfaContract.Attachment))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                    _log.Info("Successfully added to local db");
                }
                CsForceRefresh();
            }

            // Each remaining host gets an Add entry for the attachment module. Both timestamp
            // arguments are DateTime.UtcNow, because the attachment handlers in this class do not
            // compare timestamps.
            foreach (CentralizationHost cHost in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (!CHelper.IsServerNameEqualToMachineName(cHost.Server, cMachineName) &&
                    !CHelper.IsServerNameEqualToMachineName(cHost.Server, cSenderMachineName))
                {
                    _log.Info("Scheduling tx for [{0}]", cHost.Server);
                    CMultiNodeHandler.AddEntry(kfaContract.Attachment, Module.KeywordFilteringAttachment, MultiNodeAction.Add, cHost.Server, DateTime.UtcNow, DateTime.UtcNow);
                }
            }
            _log.Info("<< AddToMasterKeywordFilteringAttachment()");
        }

        /// <summary>
        /// Adds attachment to the keyword filtering database for this slave.
        /// </summary>
        /// <param name="kfaContract">Attachment to add.</param>
        public void AddToSlaveKeywordFilteringAttachment(KFAttContract kfaContract)
        {
            // The attachment add on a slave has the same full-update guard as the rule methods,
            // but no timestamp check, so it never starts a full download or changes the local
            // timestamp.
            if(TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.KeywordFiltering))
            {
                throw new Exception("A full update is running");
            }

            _log.Info(">> AddToSlaveKeywordFilteringAttachment(Rule Name [{0}])", kfaContract.Attachment.RuleDisplayName);

            // If the keyword filtering is disabled in the master, don't do anything.
            if (!CHelper.GetMasterServer().ConfigurationSync.IsKeywordFilteringEnabled)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info("<< AddToSlaveKeywordFilteringAttachment()");
                return;
            }
            
            //Set attachment ID = 0, we do this on the slaves because we don't know the state of the local DB on the caller
            kfaContract.Attachment.ID = 0;

            // The ID has been reset to 0 just above, before AddAttachment is called.
            _log.Info("Updating local database...");
            using (var cCCH = new CDBFactory(SetupType.Master).GetKeywordFilteringDB())
            {
                if (!cCCH.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< AddToSlaveKeywordFilteringAttachment()");
                    return;
                }

                // On failure, the method returns without calling CsForceRefresh.
                if (!cCCH.AddAttachment(kfaContract.Attachment))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< AddToSlaveKeywordFilteringAttachment()");
                    return;
                }
                _log.Info("Updating local database...SUCCESS");
            }
            // The refresh runs only after AddAttachment has succeeded and the handler has been
            // disposed.
            CsForceRefresh();
            _log.Info("<< AddToSlaveKeywordFilteringAttachment()");
        }

        /// <summary>
        /// Deletes the attachment from the keyword filtering database for each of the slaves.
        /// </summary>
        /// <param name="kfaContract">Attachment to delete.</param>
        public void DeleteFromMasterKeywordFilteringAttachment(KFAttContract kfaContract)
        {
            // Master-side attachment delete. The attachment ID is not reset here, so the ID
            // carried in the contract is passed unchanged to DeleteAttachment and to the queued
            // entries.
            _log.Info(">> DeleteFromMasterKeywordFilteringAttachment(Rule Name [{0}])", kfaContract.Attachment.RuleDisplayName);

            // If the keyword filtering is disabled in the master, don't do anything.
            if (!CHelper.GetMasterServer().ConfigurationSync.IsKeywordFilteringEnabled)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info("<< DeleteFromMasterKeywordFilteringAttachment()");
                return;
            }
            
            var cSenderMachineName = kfaContract.SenderMachineName.ToLowerInvariant();
            var cMachineName = Environment.MachineName.ToLowerInvariant();
            // When the sender is this machine, the local delete is skipped and only the fan-out
            // runs.
            if (!CHelper.IsServerNameEqualToMachineName(cSenderMachineName, cMachineName))
            {
                using (var cCCH = new CDBFactory(SetupType.Master).GetKeywordFilteringDB())
                {
                    if (!cCCH.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }
                    // A failed DeleteAttachment, like a failed Init, returns before the fan-out,
                    // so no host is scheduled.
                    if (!cCCH.DeleteAttachment(kfaContract.Attachment))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                    _log.Info("Successfully added to local db");
                }
                CsForceRefresh();
            }

            // Hosts matching this machine or the sender are skipped. Each remaining host gets one
            // Delete entry for the attachment module.
            foreach (CentralizationHost cHost in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (!CHelper.IsServerNameEqualToMachineName(cHost.Server, cMachineName) &&
                    !CHelper.IsServerNameEqualToMachineName(cHost.Server, cSenderMachineName))
                {
                    _log.Info("Scheduling tx for [{0}]", cHost.Server);
                    // Both timestamp arguments are the current UTC time, because attachment
                    // entries carry no version state for the receiver to check.
                    CMultiNodeHandler.AddEntry(kfaContract.Attachment, Module.KeywordFilteringAttachment, MultiNodeAction.Delete, cHost.Server, DateTime.UtcNow, DateTime.UtcNow);
                }
            }
            _log.Info("<< DeleteFromMasterKeywordFilteringAttachment()");
        }

        /// <summary>
        /// Deletes the attachment from the keyword filtering database for this slave.
        /// </summary>
        /// <param name="kfaContract">Attachment to delete.</param>
        public void DeleteFromSlaveKeywordFilteringAttachment(KFAttContract kfaContract)
        {
            // The slave-side attachment delete checks for a running full update, then the enabled
            // flag, and then deletes locally without any timestamp comparison.
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.KeywordFiltering))
            {
                throw new Exception("A full update is running");
            }

            _log.Info(">> DeleteFromSlaveKeywordFilteringAttachment(Rule Name [{0}])", kfaContract.Attachment.RuleDisplayName);

            // If the keyword filtering is disabled in the master, don't do anything.
            if (!CHelper.GetMasterServer().ConfigurationSync.IsKeywordFilteringEnabled)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info("<< DeleteFromSlaveKeywordFilteringAttachment()");
                return;
            }

            _log.Info("Updating local database...");
            using (var cCCH = new CDBFactory(SetupType.Master).GetKeywordFilteringDB())
            {
                if (!cCCH.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< DeleteFromSlaveKeywordFilteringAttachment()");
                    return;
                }
                // A failed delete returns without a refresh. A successful one is followed by
                // CsForceRefresh after the handler is disposed.
                if (!cCCH.DeleteAttachment(kfaContract.Attachment))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< DeleteFromSlaveKeywordFilteringAttachment()");
                    return;
                }
                _log.Info("Updating local database...SUCCESS");
            }

            CsForceRefresh();
            _log.Info("<< DeleteFromSlaveKeywordFilteringAttachment()");
        }

        /// <summary>
        /// Adds subject to the keyword filtering database for each of the slaves.
        /// </summary>
        /// <param name="kfsContract">Subject to add.</param>
        public void AddToMasterKeywordFilteringSubject(KFSubjContract kfsContract)
        {
            // Master-side subject add, following the same steps as
            // AddToMasterKeywordFilteringAttachment but with AddSubject and the subject module.
            _log.Info(">> AddToMasterKeywordFilteringSubject(Rule Name [{0}])", kfsContract.Subject.RuleDisplayName);

            // If the keyword filtering is disabled in the master, don't do anything.
            if (!CHelper.GetMasterServer().ConfigurationSync.IsKeywordFilteringEnabled)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info("<< AddToMasterKeywordFilteringSubject()");
                return;
            }

            //Set subject ID = 0, we do this on the slaves because we don't know the state of the local DB on the caller
            kfsContract.Subject.ID = 0;

            // The subject's ID was set to 0 just above, before both the local AddSubject call and
            // the fan-out, so the queued subject also carries ID 0.
            var cSenderMachineName = kfsContract.SenderMachineName.ToLowerInvariant();
            var cMachineName = Environment.MachineName.ToLowerInvariant();
            if (!CHelper.IsServerNameEqualToMachineName(cSenderMachineName, cMachineName))
            {
                using (var cCCH = new CDBFactory(SetupType.Master).GetKeywordFilteringDB())
                {
                    // A failed Init or AddSubject returns before any host is scheduled. The using
                    // block disposes the handler on those returns.
                    if (!cCCH.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    if (!cCCH.AddSubject(kfsContract.Subject))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                    _log.Info("Successfully added to local db");
                }
                CsForceRefresh();
            }

            // Every configured host except this machine and the sender gets one Add entry for the
            // subject module.
            foreach (CentralizationHost cHost in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (!CHelper.IsServerNameEqualToMachineName(cHost.Server, cMachineName) &&
                    !CHelper.IsServerNameEqualToMachineName(cHost.Server, cSenderMachineName))
                {
                    _log.Info("Scheduling tx for [{0}]", cHost.Server);
                    // As with attachments, both timestamps are DateTime.UtcNow, and no local
                    // keyword-filtering timestamp is read or changed on this path.
                    CMultiNodeHandler.AddEntry(kfsContract.Subject, Module.KeywordFilteringSubject, MultiNodeAction.Add, cHost.Server, DateTime.UtcNow, DateTime.UtcNow);
                }
            }
            _log.Info("<< AddToMasterKeywordFilteringSubject()");
        }
        #endregion
    }
}
