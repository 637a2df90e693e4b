/*
 * Keeps attachment-filtering configuration (whole rules, attachment entries and rule users) in
 * step between a master node and slave nodes. Master-side handlers write a change from a sender
 * node to the local database unless the sender is this machine, then queue the same change as a
 * multi-node entry for every other host. Slave-side handlers throw while a full update of the
 * module runs on this machine, then write the change locally and call CsForceRefresh. Two
 * full-sync methods hold the module in full-update mode through TrxMonitor: one pulls every rule
 * from the master one per call and stores the last update date as the local timestamp, the other
 * pushes every local rule to the master. Most entry points return early when attachment filtering
 * sync is disabled in the master server's configuration.
 */
#region

using System;
using System.ServiceModel;
using MEC.Configuration.Base;
using ZalriNia.ControlLists;
using ZalriNia.ControlLists.ContentFiltering.AttachmentFiltering;
using ZalriNia.Logger;
using ZalriNia.Utilities.WCF;
using ContentFilteringRules = MEC.Configuration.Base.ContentFilteringRules;

#endregion

namespace ZalriNia.CentralizedConfiguration
{
    public partial class SynchronizedConfiguration
    {
        /// <summary>
        /// Updates a rule to slave.
        /// </summary>
        /// <param name="afContract">Attachment filtering contract</param>
        public void UpdateToSlaveAttachmentFilteringRule(AFContract afContract)
        {
            // Delegates to the shared slave helper below. The lambda is the only rule-specific
            // step: it runs UpdateRule on the opened handler with the contract's rule.
            ModifySlaveAttachmentFilteringRule(afContract, "UpdateToSlaveAttachmentFilteringRule", (handler, filtering) => handler.UpdateRule(filtering));
        }

        /// <summary>
        /// Deletes a rule from master.
        /// </summary>
        /// <param name="afContract">Attachment filtering contract</param>
        public void DeleteFromMasterAttachmentFilteringRule(AFContract afContract)
        {
            // The master-side rule delete is built from the DELETE action tag and a delegate that
            // runs DeleteRule on the opened handler. Everything else is left to the master helper.
            ModifyMasterAttachmentFilteringRule(afContract, "DeleteFromMasterAttachmentFilteringRule", MultiNodeAction.DELETE,
                (handler, filtering) => handler.DeleteRule(filtering));
        }

        /// <summary>
        /// Deletes a rule from slave.
        /// </summary>
        /// <param name="afContract">Attachment filtering contract</param>
        public void DeleteFromSlaveAttachmentFilteringRule(AFContract afContract)
        {
            // This uses the same helper as the update path. Only the delegate differs, calling
            // DeleteRule instead of UpdateRule.
            ModifySlaveAttachmentFilteringRule(afContract, "AddToSlaveAttachmentFilteringRule", (handler, list) => handler.DeleteRule(list));
        }

        /// <summary>
        /// Inserts an extension filter from master.
        /// </summary>
        /// <param name="afaContract">Attachment filtering extension contract</param>
        public void AddToMasterAttachmentFilteringAttachment(AFAttContract afaContract)
        {
            // The display name is read before any check, so a contract whose Attachment is null
            // throws here before anything is logged or written.
            _log.Info(">> AddToMasterAttachmentFilteringAttachment(Rule Name [{0}])", afaContract.Attachment.RuleDisplayName);
            // The enabled flag is read from the master server's configuration on every call. When
            // it is off, nothing is written locally and no host is queued.
            if (!CHelper.GetMasterServer().ConfigurationSync.IsAttachmentFilteringEnabled)
            {
                _log.Info(AttachmentFilterDisabled);
                _log.Info("<< AddToMasterAttachmentFilteringAttachment()");
                return;
            }

            // The ID is reset to 0 before the attachment is stored locally and before the same
            // object is queued for other hosts. Neither therefore carries the ID the sender
            // supplied.
            afaContract.Attachment.ID = 0;

            // Update from master back to slave
            string server = afaContract.SenderMachineName.ToLowerInvariant();
            // Both names are lowercased so the equality checks below do not depend on the case of
            // the sender's reported name or of Environment.MachineName.
            string compName = Environment.MachineName.ToLowerInvariant();

            // When the sender is this machine, the local database is left untouched and only the
            // fan-out loop runs.
            if (!CHelper.IsServerNameEqualToMachineName(server, compName))
            {
                // A new handler is created for each call, and the using block disposes it on every
                // exit, including the early returns inside it.
                using (CAttachFltr_DBHandler attachmentFilteringDb = new CDBFactory(SetupType.EG3).GetAttachmentFilteringDB())
                {
                    // Init must succeed before AddAttachment runs. On either failure the method
                    // returns before CsForceRefresh and before the loop, so no host is queued for
                    // this change.
                    if (!attachmentFilteringDb.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }
                    if (!attachmentFilteringDb.AddAttachment(afaContract.Attachment))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                    _log.Info("Successfully added to local db");
                }

                // Prepare server for modification
                CsForceRefresh();
            }

            // Do TX to others
            foreach (CentralizationHost host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                // Every host is queued except this machine and the sender. Example: with hosts M
                // (this machine), S1 (the sender) and S2, only S2 gets an entry; if M itself sent
                // the change, both S1 and S2 get one.
                if (!CHelper.IsServerNameEqualToMachineName(host.Server, compName) && !CHelper.IsServerNameEqualToMachineName(host.Server, server))
                {
                    _log.Info("Scheduling tx for [{0}]", host.Server);
                    // Both timestamps are the current UTC time. The payload is the attachment
                    // object itself, whose ID was already set to 0.
                    CMultiNodeHandler.AddEntry((object)afaContract.Attachment, Module.ATTACHMENTFILTERING_ATTACHMENT, MultiNodeAction.INSERT, host.Server, DateTime.UtcNow, DateTime.UtcNow);
                }
            }
            _log.Info("<< AddToMasterAttachmentFilteringAttachment()");
        }

        /// <summary>
        /// Inserts an extension filter from slave.
        /// </summary>
        /// <param name="afaContract">Attachment filtering extension contract</param>
        public void AddToSlaveAttachmentFilteringAttachment(AFAttContract afaContract)
        {
            // The full-update check comes before logging and before the enabled check. A slave
            // whose full resync of this module is running therefore rejects the change by throwing
            // rather than returning.
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.ATTACHMENTFILTERING))
                throw new Exception("A full update is running");

            _log.Info(">> AddToSlaveAttachmentFilteringAttachment(Rule Name [{0}])", afaContract.Attachment.RuleDisplayName);
            if (!CHelper.GetMasterServer().ConfigurationSync.IsAttachmentFilteringEnabled)
            {
                _log.Info(AttachmentFilterDisabled);
                _log.Info("<< AddToSlaveAttachmentFilteringAttachment()");
                return;
            }

            // As on the master path, the ID is set to 0 before insertion.
            afaContract.Attachment.ID = 0;

            _log.Info("Updating local database...");
            // Unlike the master path, no sender comparison is made, so a slave always writes the
            // change to its own database.
            using (CAttachFltr_DBHandler attachmentFilteringDb = new CDBFactory(SetupType.EG3).GetAttachmentFilteringDB())
            {
                if (!attachmentFilteringDb.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< AddToSlaveAttachmentFilteringAttachment()");
                    return;
                }
                // If Init or AddAttachment fails, the method returns before CsForceRefresh, so the
                // server is refreshed only after a successful write.
                if (!attachmentFilteringDb.AddAttachment(afaContract.Attachment))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< AddToSlaveAttachmentFilteringAttachment()");
                    return;
                }
                _log.Info("Updating local database...SUCCESS");
            }

            // Prepare server for modification
            CsForceRefresh();
            _log.Info("<< AddToSlaveAttachmentFilteringAttachment()");
        }

        /// <summary>
        /// Deletes an extension filter from a master.
        /// </summary>
        /// <param name="afaContract">Attachment filtering extension contract</param>
        public void DeleteFromMasterAttachmentFilteringAttachment(AFAttContract afaContract)
        {
            // This mirrors the master add path but does not reset the ID. The attachment is
            // deleted and queued with whatever ID arrived in the contract.
            _log.Info(">> DeleteFromMasterAttachmentFilteringAttachment(Rule Name [{0}])", afaContract.Attachment.RuleDisplayName);
            if (!CHelper.GetMasterServer().ConfigurationSync.IsAttachmentFilteringEnabled)
            {
                _log.Info(AttachmentFilterDisabled);
                _log.Info("<< DeleteFromMasterAttachmentFilteringAttachment()");
                return;
            }

            // Update from master back to slave
            string server = afaContract.SenderMachineName.ToLowerInvariant();
            string compName = Environment.MachineName.ToLowerInvariant();

            // The sender rule is the same as for adds: when the change came from this machine, the
            // local delete is skipped and only other hosts are queued.
            if (!CHelper.IsServerNameEqualToMachineName(server, compName))
            {
                using (CAttachFltr_DBHandler attachmentFilteringDb = new CDBFactory(SetupType.EG3).GetAttachmentFilteringDB())
                {
                    if (!attachmentFilteringDb.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }
                    // A DeleteAttachment failure returns before the refresh and before any host is
                    // queued.
                    if (!attachmentFilteringDb.DeleteAttachment(afaContract.Attachment))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                    _log.Info("Successfully added to local db");
                }

                // Prepare server for modification
                CsForceRefresh();
            }

            // Do TX to others
            foreach (CentralizationHost host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (!CHelper.IsServerNameEqualToMachineName(host.Server, compName) && !CHelper.IsServerNameEqualToMachineName(host.Server, server))
                {
                    _log.Info("Scheduling tx for [{0}]", host.Server);
                    // The entry uses the same module tag as inserts, so only
                    // MultiNodeAction.DELETE distinguishes it from an add.
                    CMultiNodeHandler.AddEntry((object)afaContract.Attachment, Module.ATTACHMENTFILTERING_ATTACHMENT, MultiNodeAction.DELETE, host.Server, DateTime.UtcNow, DateTime.UtcNow);
                }
            }
            _log.Info("<< DeleteFromMasterAttachmentFilteringAttachment()");
        }

        /// <summary>
        /// Deletes an extension filter from slave.
        /// </summary>
        /// <param name="afaContract">Attachment filtering extension contract</param>
        public void DeleteFromSlaveAttachmentFilteringAttachment(AFAttContract afaContract)
        {
            // The full-update guard is keyed on Module.ATTACHMENTFILTERING, so a running rule
            // resync blocks attachment deletes as well.
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.ATTACHMENTFILTERING))
                throw new Exception("A full update is running");

            _log.Info(">> DeleteFromSlaveAttachmentFilteringAttachment(Rule Name [{0}])", afaContract.Attachment.RuleDisplayName);
            if (!CHelper.GetMasterServer().ConfigurationSync.IsAttachmentFilteringEnabled)
            {
                _log.Info(AttachmentFilterDisabled);
                _log.Info("<< DeleteFromSlaveAttachmentFilteringAttachment()");
                return;
            }

            _log.Info("Updating local database...");
            // There is no sender check on the slave side: the delete always runs against the local
            // database.
            using (CAttachFltr_DBHandler attachmentFilteringDb = new CDBFactory(SetupType.EG3).GetAttachmentFilteringDB())
            {
                if (!attachmentFilteringDb.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< DeleteFromSlaveAttachmentFilteringAttachment()");
                    return;
                }
                // On failure the method returns before CsForceRefresh, matching the add path.
                if (!attachmentFilteringDb.DeleteAttachment(afaContract.Attachment))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< DeleteFromSlaveAttachmentFilteringAttachment()");
                    return;
                }
                _log.Info("Updating local database...SUCCESS");
            }

            // Prepare server for modification
            CsForceRefresh();
            _log.Info("<< DeleteFromSlaveAttachmentFilteringAttachment()");
        }

        /// <summary>
        /// Inserts a rule user from a master.
        /// </summary>
        /// <param name="afuContract">Attachment filtering user contract</param>
        public void AddToMasterAttachmentFilteringUser(AFUserContract afuContract)
        {
            // Same flow as the attachment add, applied to rule users, with its own module tag for
            // the queued entries.
            _log.Info(">> AddToMasterAttachmentFilteringUser(Rule Name [{0}])", afuContract.User.RuleDisplayName);
            if (!CHelper.GetMasterServer().ConfigurationSync.IsAttachmentFilteringEnabled)
            {
                _log.Info(AttachmentFilterDisabled);
                _log.Info("<< AddToMasterAttachmentFilteringUser()");
                return;
            }

            // The user ID is reset to 0 before the local write and before the object is queued.
            afuContract.User.ID = 0;

            // Update from master back to slave
            string server = afuContract.SenderMachineName.ToLowerInvariant();
            string compName = Environment.MachineName.ToLowerInvariant();

            if (!CHelper.IsServerNameEqualToMachineName(server, compName))
            {
                using (CAttachFltr_DBHandler attachmentFilteringDb = new CDBFactory(SetupType.EG3).GetAttachmentFilteringDB())
                {
                    if (!attachmentFilteringDb.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }
                    // AddRuleUser must succeed after Init. Otherwise no refresh happens and no
                    // host is queued.
                    if (!attachmentFilteringDb.AddRuleUser(afuContract.User))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                    _log.Info("Successfully added to local db");
                }

                // Prepare server for modification
                CsForceRefresh();
            }

            // Do TX to others
            foreach (CentralizationHost host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (!CHelper.IsServerNameEqualToMachineName(host.Server, compName) && !CHelper.IsServerNameEqualToMachineName(host.Server, server))
                {
                    _log.Info("Scheduling tx for [{0}]", host.Server);
                    // Entries carry Module.ATTACHMENTFILTERING_USER, so they are queued separately
                    // from attachment and rule changes.
                    CMultiNodeHandler.AddEntry((object)afuContract.User, Module.ATTACHMENTFILTERING_USER, MultiNodeAction.INSERT, host.Server, DateTime.UtcNow, DateTime.UtcNow);
                }
            }
            _log.Info("<< AddToMasterAttachmentFilteringUser()");
        }

        /// <summary>
        /// Inserts a rule user from slave.
        /// </summary>
        /// <param name="afuContract">Attachment filtering user contract</param>
        public void AddToSlaveAttachmentFilteringUser(AFUserContract afuContract)
        {
            // The guard checks the general ATTACHMENTFILTERING module, not the user tag, so a
            // running rule resync also blocks user changes on this slave.
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.ATTACHMENTFILTERING))
                throw new Exception("A full update is running");

            _log.Info(">> AddToSlaveAttachmentFilteringUser(Rule Name [{0}])", afuContract.User.RuleDisplayName);
            if (!CHelper.GetMasterServer().ConfigurationSync.IsAttachmentFilteringEnabled)
            {
                _log.Info(AttachmentFilterDisabled);
                _log.Info("<< AddToSlaveAttachmentFilteringUser()");
                return;
            }

            // As on the master path, the ID is set to 0 before AddRuleUser.
            afuContract.User.ID = 0;

            _log.Info("Updating local database...");
            using (CAttachFltr_DBHandler attachmentFilteringDb = new CDBFactory(SetupType.EG3).GetAttachmentFilteringDB())
            {
                if (!attachmentFilteringDb.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< AddToSlaveAttachmentFilteringUser()");
                    return;
                }
                // A failed insert returns before CsForceRefresh.
                if (!attachmentFilteringDb.AddRuleUser(afuContract.User))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< AddToSlaveAttachmentFilteringUser()");
                    return;
                }
                _log.Info("Updating local database...SUCCESS");
            }

            // Prepare server for modification
            CsForceRefresh();
            _log.Info("<< AddToSlaveAttachmentFilteringUser()");
        }

        /// <summary>
        /// Deletes a rule user from master.
        /// </summary>
        /// <param name="afuContract">Attachment filtering user contract</param>
        public void DeleteFromMasterAttachmentFilteringUser(AFUserContract afuContract)
        {
            // Like the attachment delete, the user's ID is not reset here, so the delete and the
            // queued entries use the ID as received.
            _log.Info(">> DeleteFromMasterAttachmentFilteringUser(Rule Name [{0}])", afuContract.User.RuleDisplayName);
            if (!CHelper.GetMasterServer().ConfigurationSync.IsAttachmentFilteringEnabled)
            {
                _log.Info(AttachmentFilterDisabled);
                _log.Info("<< DeleteFromMasterAttachmentFilteringUser()");
                return;
            }


            // Update from master back to slave
            string server = afuContract.SenderMachineName.ToLowerInvariant();
            string compName = Environment.MachineName.ToLowerInvariant();

            // The local DeleteRuleUser is skipped when this machine sent the change; the fan-out
            // still runs.
            if (!CHelper.IsServerNameEqualToMachineName(server, compName))
            {
                using (CAttachFltr_DBHandler attachmentFilteringDb = new CDBFactory(SetupType.EG3).GetAttachmentFilteringDB())
                {
                    if (!attachmentFilteringDb.Init(CHelper.GetAvapicfgDBPath()))
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }
                    if (!attachmentFilteringDb.DeleteRuleUser(afuContract.User))
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                    _log.Info("Successfully added to local db");
                }

                // Prepare server for modification
                CsForceRefresh();
            }

            // Do TX to others
            foreach (CentralizationHost host in CHelper.GetMasterServer().MultiNodeSetup.HostNames)
            {
                if (!CHelper.IsServerNameEqualToMachineName(host.Server, compName) && !CHelper.IsServerNameEqualToMachineName(host.Server, server))
                {
                    _log.Info("Scheduling tx for [{0}]", host.Server);
                    // The DELETE action with the USER module tag is what separates this entry from
                    // an added user.
                    CMultiNodeHandler.AddEntry((object)afuContract.User, Module.ATTACHMENTFILTERING_USER, MultiNodeAction.DELETE, host.Server, DateTime.UtcNow, DateTime.UtcNow);
                }
            }
            _log.Info("<< DeleteFromMasterAttachmentFilteringUser()");
        }
        
        /// <summary>
        /// Deletes a rule user from slave.
        /// </summary>
        /// <param name="afuContract">Attachment filtering user contract</param>
        public void DeleteFromSlaveAttachmentFilteringUser(AFUserContract afuContract)
        {
            // The slave delete for users throws under the same full-update condition as the other
            // slave handlers.
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.ATTACHMENTFILTERING))
                throw new Exception("A full update is running");

            _log.Info(">> DeleteFromSlaveAttachmentFilteringUser(Rule Name [{0}])", afuContract.User.RuleDisplayName);
            if (!CHelper.GetMasterServer().ConfigurationSync.IsAttachmentFilteringEnabled)
            {
                _log.Info(AttachmentFilterDisabled);
                _log.Info("<< DeleteFromSlaveAttachmentFilteringUser()");
                return;
            }

            _log.Info("Updating local database...");
            using (CAttachFltr_DBHandler attachmentFilteringDb = new CDBFactory(SetupType.EG3).GetAttachmentFilteringDB())
            {
                if (!attachmentFilteringDb.Init(CHelper.GetAvapicfgDBPath()))
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< DeleteFromSlaveAttachmentFilteringUser()");
                    return;
                }
                // If the delete fails, the method returns before the refresh.
                if (!attachmentFilteringDb.DeleteRuleUser(afuContract.User))
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< DeleteFromSlaveAttachmentFilteringUser()");
                    return;
                }
                _log.Info("Updating local database...SUCCESS");
            }

            // Prepare server for modification
            CsForceRefresh();
            _log.Info("<< DeleteFromSlaveAttachmentFilteringUser()");
        }

        /// <summary>
        /// This is the shared slave path for whole rules. The caller supplies the database
        /// operation as modifyDb and a method name used by Validate and UpdateDatabase.
        /// </summary>
        void ModifySlaveAttachmentFilteringRule(AFContract afContract, string methodName, Func<CAttachFltr_DBHandler, ContentFilteringRules.AttachmentFiltering, bool> modifyDb)
        {
            // A null contract is rejected before the full-update check or any database access.
            ArgumentIsNotNull(afContract, "afContract");

            // Unlike the per-item slave methods, which throw a plain Exception, this path throws
            // InvalidOperationException for the same condition.
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.ATTACHMENTFILTERING))
                throw new InvalidOperationException("A full update is running");

            // Validate receives the enabled check as a lambda and the message for the disabled
            // case. A false result ends the call without touching the database.
            if (!Validate(methodName, afContract.AttachmentRule.DisplayName, () => CHelper.GetMasterServer().ConfigurationSync.IsAttachmentFilteringEnabled, AttachmentFilterDisabled))
                return;

            // The database work is wrapped in a lambda so it runs only when ModifySlave invokes
            // it. modifyDb is bound to this contract's AttachmentRule.
            Func<bool> updateDatabase = () =>
            {
                Func<CDBFactory, CAttachFltr_DBHandler> db = dbFactory => dbFactory.GetAttachmentFilteringDB();
                // UpdateDatabase receives a selector that takes the attachment-filtering handler
                // from the factory, the modification, and an initializer that calls Init with the
                // configuration database path.
                return UpdateDatabase(methodName, db, handler => modifyDb(handler, afContract.AttachmentRule), handler => handler.Init(CHelper.GetAvapicfgDBPath()));
            };
            // InitializeAttachmentFilteringDownload and CsForceRefresh are handed to ModifySlave
            // as delegates, together with the module tag used by the full-update guard.
            ModifySlave(afContract, methodName, Module.ATTACHMENTFILTERING, () => updateDatabase(), InitializeAttachmentFilteringDownload, CsForceRefresh);
        }

        /// <summary>
        /// Pulls the master's full rule set into the local database one rule per service call, then
        /// refreshes and stores the last update date as the module's local timestamp.
        /// </summary>
        public void InitializeAttachmentFilteringDownload()
        {
            _log.Info(">> InitializeAttachmentFilteringDownload()");
            if (!CHelper.GetMasterServer().ConfigurationSync.IsAttachmentFilteringEnabled)
            {
                _log.Info(AttachmentFilterDisabled);
                _log.Info("<< InitializeAttachmentFilteringDownload()");
                return;
            }

            // If we can't set us to full update mode...
            if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.ATTACHMENTFILTERING) && TrxMonitor.FirstTimeSyncReady)
            {
                // The download is skipped only when BeginUpdateSlave refuses full-update mode and
                // FirstTimeSyncReady is true. If first-time sync is not ready, it continues even
                // when BeginUpdateSlave returned false.
                _log.Info("Another full update is running...returning");
                _log.Info("<< InitializeAttachmentFilteringDownload()");
                return;
            }

            // The finally below calls EndUpdateSlave on every path past the guard, including
            // exceptions from the WCF calls or the database writes.
            try
            {
            // Create a connection to the master server...
            CentralizationObj ct = CHelper.GetMasterServer();

            _log.Info("Connecting to master server...");
            // RemotePort goes through Convert.ToInt32. A value that cannot be converted throws
            // here, and the finally still ends full-update mode.
            ChannelFactory<ISynchronizedConfiguration> channelFactory = CHelper.BuildChannelFactory(ct.MultiNodeSetup.MasterServer, Convert.ToInt32(ct.MultiNodeSetup.RemotePort));
            using (WcfClientChannel<ISynchronizedConfiguration> clientChannel = channelFactory.GetClientChannel<ISynchronizedConfiguration>())
            {
                // All master calls below go through this one proxy; the using block disposes the
                // channel after the timestamp update.
                ISynchronizedConfiguration proxy = clientChannel.Channel;

                // Get attachment filtering size
                int attachFltrSize = proxy.GetAttachmentFilteringSizeFromMaster();

                // Initialize new date
                DateTime newUpdate = DateTime.MinValue;

                // Initialize chunk size
                ChunkSize cs = new ChunkSize { PageNumber = 1, PageSize = 1 };

                // Get attachment filtering
                _log.Info("Retrieving Attachment filtering...");
                // One writer handles the whole loop, so every rule is written through the same
                // initialized handler.
                using (CAttachFltr_DBHandler dbWriter = new CDBFactory(SetupType.EG3).GetAttachmentFilteringDB())
                {
                    dbWriter.Init(CHelper.GetAvapicfgDBPath());

                    // Loop while less than count
                    while ((cs.PageNumber - 1) * cs.PageSize < attachFltrSize)
                    {
                        // Invoke service...
                        AFContract ac = proxy.GetAttachmentFilteringFromMaster(cs);

                        // Add or update
                        dbWriter.AddOrUpdateWholeRule(ac.AttachmentRule);

                        // With PageSize 1 each page carries one rule. For a reported size of 3 the
                        // loop fetches pages 1, 2 and 3, then stops when (4-1)*1 = 3 is no longer
                        // below 3. Only the last page's date is kept; with size 0 no page is
                        // fetched and newUpdate stays DateTime.MinValue.
                        newUpdate = ac.NewUpdateDate;
                        // Advancing the page before the next condition check is what ends the
                        // loop.
                        cs.PageNumber++;
                    }
                }

                // Prepare server for modification
                CsForceRefresh();
                // The refresh runs once, after all pages are written, not once per rule.
                _log.Info("Retrieving Attachment filtering...SUCCESS");

                // Update timestamp to newly updated.
                _log.Info("Updating local timestamp...");
                // The module's local timestamp becomes newUpdate. A failure here is only logged
                // and the download still counts as finished.
                if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(Module.ATTACHMENTFILTERING, newUpdate))
                {
                    _log.Info("Updating local timestamp...SUCCESS");
                }
                else
                {
                    _log.Error("Updating local timestamp...FAILED");
                }

                _log.Info("<< InitializeAttachmentFilteringDownload()");
            }
            }
            finally
            {
                // Leaves full-update mode, so the slave handlers above stop throwing for this
                // module.
                TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.ATTACHMENTFILTERING);
            }
        }

        /// <summary>
        /// Pushes every local rule to the master, one AddToMasterAttachmentFilteringRule call per
        /// rule, inside the same full-update bracket as the download.
        /// </summary>
        public void SendAttachmentFilteringToMaster()
        {
            _log.Info(">> SendAttachmentFilteringToMaster()");
            if (!CHelper.GetMasterServer().ConfigurationSync.IsAttachmentFilteringEnabled)
            {
                _log.Info(AttachmentFilterDisabled);
                _log.Info("<< SendAttachmentFilteringToMaster()");
                return;
            }

            // If we can't set us to full update mode...
            if (!TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.ATTACHMENTFILTERING) && TrxMonitor.FirstTimeSyncReady)
            {
                // The guard follows the same rule as the download: it returns only when
                // full-update mode is refused and first-time sync is ready.
                _log.Info("Another full update is running...returning");
                _log.Info("<< SendAttachmentFilteringToMaster()");
                return;
            }

            try
            {
            // Create a connection to the master server...
            CentralizationObj ct = CHelper.GetMasterServer();

            _log.Info("Connecting to master server...");
            // Connection setup sits outside the inner try. A failure here propagates to the caller
            // after the finally runs, and the closing log line is skipped.
            ChannelFactory<ISynchronizedConfiguration> channelFactory = CHelper.BuildChannelFactory(ct.MultiNodeSetup.MasterServer, Convert.ToInt32(ct.MultiNodeSetup.RemotePort));
            using (WcfClientChannel<ISynchronizedConfiguration> clientChannel = channelFactory.GetClientChannel<ISynchronizedConfiguration>())
            {
                ISynchronizedConfiguration proxy = clientChannel.Channel;

                // Get attachment filtering.
                using (CAttachFltr_DBHandler dbWriter = new CDBFactory(SetupType.EG3).GetAttachmentFilteringDB())
                {
                    // Attempt to send attachment filtering...
                    try
                    {
                        dbWriter.Init(CHelper.GetAvapicfgDBPath());
                        // The count is read once before sending. Rules added to the local database
                        // while the loop runs are not included.
                        int attFltrSize = dbWriter.GetNumberOfAttachmentFilteringRules();
                        _log.Info("Attachment Filtering Size: [{0}]", attFltrSize);
                        // ctr++ < attFltrSize compares before incrementing, so the body sees ctr =
                        // 1 to attFltrSize. For size 2 it fetches positions 1 and 2 and stops when
                        // 2 < 2 fails.
                        int ctr = 0;
                        while (ctr++ < attFltrSize)
                        {
                            AFContract ac = new AFContract { AttachmentRule = dbWriter.GetAttachmentFilteringRule(ctr, 1) };
                            // Every contract is stamped with the module's current local timestamp,
                            // which is read again for each rule.
                            ac.NewUpdateDate = ZalriNia.ControlLists.CHelper.GetCurrentTimeStamp(Module.ATTACHMENTFILTERING);
                            // Each rule is sent in its own call, so rules sent before a failure
                            // are already on the master when the loop stops.
                            proxy.AddToMasterAttachmentFilteringRule(ac);
                        }
                    }
                    catch (Exception x)
                    {
                        // Any exception stops the remaining sends. It is logged with its message
                        // and full details but not rethrown, so the finally and the closing log
                        // still run.
                        _log.Error("Error while sending attachment filtering to master. Error Message: {0}", x.Message);
                        _log.Error("Full Error Details: {0}", x.ToString());
                    }
                }
            }
            }
            finally
            {
                TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.ATTACHMENTFILTERING);
            }
            // This line is reached only when no exception escaped the outer try.
            _log.Info("<< SendAttachmentFilteringToMaster()");
        }
    }
}
