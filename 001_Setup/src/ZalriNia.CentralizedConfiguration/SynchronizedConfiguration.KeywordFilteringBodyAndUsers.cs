/*
 * Keeps keyword filtering rule subjects, bodies and rule users in step across the nodes of a
 * multi-node setup. The master-side methods write a change to the local database only when it came
 * from another machine, then queue one multi-node entry for each other host, skipping both this
 * machine and the sender. The slave-side methods throw while a full keyword filtering update is
 * running on this machine; otherwise they write the change locally and call CsForceRefresh.
 * InitializeKeywordFilteringDownload pulls every rule from the master, one page at a time, between
 * BeginUpdateSlave and EndUpdateSlave, and then stores the last update timestamp. Each public
 * method returns early, doing nothing, when keyword filtering sync is disabled in the master
 * server configuration.
 */
using System;
using System.ServiceModel;
using ZalriNia.Utilities.WCF;
using MEC.Configuration.Base;
using MEC.Configuration.Base.ContentFilteringRules;
using ZalriNia.Logger;
using ZalriNia.ControlLists;
using ZalriNia.ControlLists.ContentFiltering.ContentChecking;

namespace ZalriNia.CentralizedConfiguration
{
    public partial class SynchronizedConfiguration : ISynchronizedConfiguration
    {
        /// <summary>
        /// Applies a subject that another node has pushed to this node's local keyword filtering
        /// database. The full-update check runs before any logging or the enabled check, so during
        /// a full update the caller gets an exception rather than a silent return.
        /// </summary>
        public void AddToSlaveKeywordFilteringSubject(KFSubjContract kfsContract)
        {
            // The check uses the whole-rule module ContentFiltering_KeywordFiltering rather than a
            // subject module, so a running full download blocks subject, body and user changes
            // alike.
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.ContentFiltering_KeywordFiltering))
                throw new Exception("A full update is running");
            _log.Info(">> AddToSlaveKeywordFilteringSubject(Rule Name [{0}])", kfsContract.Subject.RuleDisplayName);

            if (CHelper.GetMasterServer().ConfigurationSync.IsKeywordFilteringEnabled == false)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info("<< AddToSlaveKeywordFilteringSubject()");
                return;
            }

            // The sender's ID is cleared to 0 before AddSubject, so the incoming ID value is not
            // the one passed in for the new row.
            kfsContract.Subject.ID = 0;

            _log.Info("Updating local database...");
            // Each failure branch returns from inside this using block, so the handler is still
            // disposed and CsForceRefresh runs only after a successful write.
            using (var dbHandler = new CDBFactory(SetupType.File).GetKeywordFilteringDB())
            {
                if (dbHandler.Init(CHelper.GetAvapicfgDBPath()) == false)
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< AddToSlaveKeywordFilteringSubject()");
                    return;
                }

                if (dbHandler.AddSubject(kfsContract.Subject) == false)
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< AddToSlaveKeywordFilteringSubject()");
                    return;
                }
                _log.Info("Updating local database...SUCCESS");
            }

            CsForceRefresh();
            _log.Info("<< AddToSlaveKeywordFilteringSubject()");

        }

        /// <summary>
        /// Handles a subject delete on the master side. Example with hosts A, B and C, running on
        /// A: if the sender is B, A deletes locally and an entry is queued only for C; if the
        /// sender is A itself, the local delete is skipped and entries are queued for B and C.
        /// </summary>
        public void DeleteFromMasterKeywordFilteringSubject(KFSubjContract kfsContract)
        {
            _log.Info(">> DeleteFromMasterKeywordFilteringSubject(Rule Name [{0}])", kfsContract.Subject.RuleDisplayName);

            if (CHelper.GetMasterServer().ConfigurationSync.IsKeywordFilteringEnabled == false)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info("<< DeleteFromMasterKeywordFilteringSubject()");
                return;
            }

            // Both names are lower-cased with the invariant culture before they are compared, so
            // differences in case alone do not count as different machines.
            var sender = kfsContract.SenderMachineName.ToLowerInvariant();
            var current = Environment.MachineName.ToLowerInvariant();
            // When the change came from this machine, its local database is not written again, and
            // the flow goes straight to scheduling the other hosts.
            if (CHelper.IsServerNameEqualToMachineName(sender, current) == false)
            {
                //update
                using (var dbHandler = new CDBFactory(SetupType.File).GetKeywordFilteringDB())
                {
                    if (dbHandler.Init(CHelper.GetAvapicfgDBPath()) == false)
                    {
                        _log.Error("Failed to initialize database...returning");
                        // A failed local write returns before the host loop, so no entries are
                        // queued for any other host.
                        return;
                    }

                    if (dbHandler.DeleteSubject(kfsContract.Subject) == false)
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                    _log.Info("Successfully added to local db");
                }
                CsForceRefresh();
            }

            //update other nodes
            var setup = CHelper.GetMasterServer().MultiNodeSetup;
            foreach (var host in setup.HostNames)
            {
                // A host is skipped when it is this machine or the sender. Every other host gets
                // exactly one entry for this change.
                if (CHelper.IsServerNameEqualToMachineName(host.Server, current) == false &&
                    CHelper.IsServerNameEqualToMachineName(host.Server, sender) == false)
                {
                    _log.Info("Scheduling tx for [{0}]", host.Server);

                    // The entry carries the subject, the subject module and the Delete action, so
                    // the target host removes the same subject. Both time arguments are taken from
                    // the current UTC time.
                    CMultiNodeHandler.AddEntry(kfsContract.Subject,
                                               Module.ContentFiltering_KeywordFilteringSubject,
                                               MultiNodeAction.Delete, host.Server,
                                               DateTime.UtcNow, DateTime.UtcNow);
                }
            }

            _log.Info("<< DeleteFromMasterKeywordFilteringSubject()");
        }

        /// <summary>
        /// Removes a subject that another node has pushed. Unlike the add path, the incoming ID is
        /// kept, and it goes to DeleteSubject unchanged.
        /// </summary>
        public void DeleteFromSlaveKeywordFilteringSubject(KFSubjContract kfsContract)
        {
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.ContentFiltering_KeywordFiltering))
                throw new Exception("A full update is running");
            _log.Info(">> DeleteFromSlaveKeywordFilteringSubject(Rule Name [{0}])", kfsContract.Subject.RuleDisplayName);

            if (CHelper.GetMasterServer().ConfigurationSync.IsKeywordFilteringEnabled == false)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info("<< DeleteFromSlaveKeywordFilteringSubject()");
                return;
            }

            _log.Info("Updating local database...");
            using (var dbHandler = new CDBFactory(SetupType.File).GetKeywordFilteringDB())
            {
                if (dbHandler.Init(CHelper.GetAvapicfgDBPath()) == false)
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< DeleteFromSlaveKeywordFilteringSubject()");
                    return;
                }

                if (dbHandler.DeleteSubject(kfsContract.Subject) == false)
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< DeleteFromSlaveKeywordFilteringSubject()");
                    return;
                }

                _log.Info("Updating local database...SUCCESS");
            }

            CsForceRefresh();
            _log.Info("<< DeleteFromSlaveKeywordFilteringSubject()");
        }

        /// <summary>
        /// Handles a new body on the master side, with the same split as the subject delete: a
        /// local write only when the sender is another machine, then one Add entry for each
        /// remaining host.
        /// </summary>
        public void AddToMasterKeywordFilteringBody(KFBodyContract kfbContract)
        {
            _log.Info(">> AddToMasterKeywordFilteringBody(Rule Name [{0}])", kfbContract.Body.RuleDisplayName);

            if (CHelper.GetMasterServer().ConfigurationSync.IsKeywordFilteringEnabled == false)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info("<< AddToMasterKeywordFilteringBody()");
                return;
            }

            // The ID is cleared before both the local add and the host loop, so the body handed to
            // AddEntry also has its incoming ID reset.
            kfbContract.Body.ID = 0;

            var sender = kfbContract.SenderMachineName.ToLowerInvariant();
            var current = Environment.MachineName.ToLowerInvariant();

            // Example: when the sender is this machine, AddBody is not called here, and only the
            // other hosts receive entries.
            if (CHelper.IsServerNameEqualToMachineName(sender, current) == false)
            {
                //update current
                using (var dbHandler = new CDBFactory(SetupType.File).GetKeywordFilteringDB())
                {
                    if (dbHandler.Init(CHelper.GetAvapicfgDBPath()) == false)
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    // A false result ends the method before CsForceRefresh and before any host is
                    // scheduled.
                    if (dbHandler.AddBody(kfbContract.Body) == false)
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                    _log.Info("Successfully added to local db");
                }
                CsForceRefresh();
            }
            
            //update other nodes
            var setup = CHelper.GetMasterServer().MultiNodeSetup;
            foreach (var host in setup.HostNames)
            {
                if (CHelper.IsServerNameEqualToMachineName(host.Server, current) == false &&
                    CHelper.IsServerNameEqualToMachineName(host.Server, sender) == false)
                {
                    _log.Info("Scheduling tx for [{0}]", host.Server);

                    // The Body module and the Add action tell each target host to insert this
                    // body.
                    CMultiNodeHandler.AddEntry(kfbContract.Body,
                                               Module.ContentFiltering_KeywordFilteringBody,
                                               MultiNodeAction.Add, host.Server,
                                               DateTime.UtcNow, DateTime.UtcNow);
                }
            }

            _log.Info("<< AddToMasterKeywordFilteringBody()");
        }

        /// <summary>
        /// Applies a body that another node has pushed: it throws during a full update, returns
        /// when the feature is disabled, and otherwise clears the ID, adds the body locally and
        /// refreshes.
        /// </summary>
        public void AddToSlaveKeywordFilteringBody(KFBodyContract kfbContract)
        {
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.ContentFiltering_KeywordFiltering))
                throw new Exception("A full update is running");
            _log.Info(">> AddToSlaveKeywordFilteringBody(Rule Name [{0}])", kfbContract.Body.RuleDisplayName);

            if (CHelper.GetMasterServer().ConfigurationSync.IsKeywordFilteringEnabled == false)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info("<< AddToSlaveKeywordFilteringBody()");
                return;
            }

            kfbContract.Body.ID = 0;

            _log.Info("Updating local database...");
            using (var dbHandler = new CDBFactory(SetupType.File).GetKeywordFilteringDB())
            {
                if (dbHandler.Init(CHelper.GetAvapicfgDBPath()) == false)
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< AddToSlaveKeywordFilteringBody()");
                    return;
                }

                if (dbHandler.AddBody(kfbContract.Body) == false)
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< AddToSlaveKeywordFilteringBody()");
                    return;
                }
                _log.Info("Updating local database...SUCCESS");
            }

            CsForceRefresh();
            _log.Info("<< AddToSlaveKeywordFilteringBody()");

        }

        /// <summary>
        /// Master-side delete for bodies. It writes locally only when the sender is another machine
        /// and queues a Delete entry for each host that is neither this machine nor the sender.
        /// </summary>
        public void DeleteFromMasterKeywordFilteringBody(KFBodyContract kfbContract)
        {
            _log.Info(">> DeleteFromMasterKeywordFilteringBody(Rule Name [{0}])", kfbContract.Body.RuleDisplayName);

            if (CHelper.GetMasterServer().ConfigurationSync.IsKeywordFilteringEnabled == false)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info("<< DeleteFromMasterKeywordFilteringBody()");
                return;
            }

            var sender = kfbContract.SenderMachineName.ToLowerInvariant();
            var current = Environment.MachineName.ToLowerInvariant();
            if (CHelper.IsServerNameEqualToMachineName(sender, current) == false)
            {
                //update
                using (var dbHandler = new CDBFactory(SetupType.File).GetKeywordFilteringDB())
                {
                    if (dbHandler.Init(CHelper.GetAvapicfgDBPath()) == false)
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    // The body keeps its incoming ID here, because no reset takes place on the
                    // delete path.
                    if (dbHandler.DeleteBody(kfbContract.Body) == false)
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                    _log.Info("Successfully added to local db");
                }
                CsForceRefresh();
            }

            //update other nodes
            var setup = CHelper.GetMasterServer().MultiNodeSetup;
            foreach (var host in setup.HostNames)
            {
                if (CHelper.IsServerNameEqualToMachineName(host.Server, current) == false &&
                    CHelper.IsServerNameEqualToMachineName(host.Server, sender) == false)
                {
                    _log.Info("Scheduling tx for [{0}]", host.Server);

                    // Entries use the Body module with the Delete action. Both time arguments are
                    // the current UTC time.
                    CMultiNodeHandler.AddEntry(kfbContract.Body,
                                               Module.ContentFiltering_KeywordFilteringBody,
                                               MultiNodeAction.Delete, host.Server,
                                               DateTime.UtcNow,DateTime.UtcNow);
                }
            }

            _log.Info("<< DeleteFromMasterKeywordFilteringBody()");
        }

        /// <summary>
        /// Removes a body that another node has pushed. It throws during a full update, and the
        /// local delete is followed by a refresh only when DeleteBody succeeds.
        /// </summary>
        public void DeleteFromSlaveKeywordFilteringBody(KFBodyContract kfbContract)
        {
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.ContentFiltering_KeywordFiltering))
                throw new Exception("A full update is running");
            _log.Info(">> DeleteFromSlaveKeywordFilteringBody(Rule Name [{0}])", kfbContract.Body.RuleDisplayName);

            if (CHelper.GetMasterServer().ConfigurationSync.IsKeywordFilteringEnabled == false)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info("<< DeleteFromSlaveKeywordFilteringBody()");
                return;
            }

            _log.Info("Updating local database...");
            using (var dbHandler = new CDBFactory(SetupType.File).GetKeywordFilteringDB())
            {
                if (dbHandler.Init(CHelper.GetAvapicfgDBPath()) == false)
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< DeleteFromSlaveKeywordFilteringBody()");
                    return;
                }

                if (dbHandler.DeleteBody(kfbContract.Body) == false)
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< DeleteFromSlaveKeywordFilteringBody()");
                    return;
                }

                _log.Info("Updating local database...SUCCESS");
            }

            CsForceRefresh();
            _log.Info("<< DeleteFromSlaveKeywordFilteringBody()");
        }

        /// <summary>
        /// Runs the shared master-side user flow with the Add action and a delegate that calls
        /// AddRuleUser.
        /// </summary>
        public void AddToMasterKeywordFilteringUser(KFUserContract kfuContract)
        {
            ModifyMasterKeywordFilteringUser(kfuContract, "AddToMasterKeywordFilteringUser", MultiNodeAction.Add, 
                (dbHandler, users) => dbHandler.AddRuleUser(users));
        }

        /// <summary>
        /// Shared master-side flow for rule users. The method name is used only in the entry and
        /// exit logs, the action decides whether the ID is cleared and what gets queued, and the
        /// delegate performs the actual database change.
        /// </summary>
        private void ModifyMasterKeywordFilteringUser(KFUserContract kfuContract, string methodName,
                                                           MultiNodeAction multiNodeAction,
                                                           Func<CContCheck_DBHandler, RuleUsers, bool> modifyRuleUser)
        {
            // Only this flow checks its contract for null. The User property itself is not
            // checked, and the next line dereferences it.
            if (kfuContract == null)
                throw new ArgumentNullException("kfuContract");
            _log.Info(">> {0}(Rule Name [{1}])", methodName, kfuContract.User.RuleDisplayName);

            if (CHelper.GetMasterServer().ConfigurationSync.IsKeywordFilteringEnabled == false)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info("<< {0}()", methodName);
                return;
            }

            // Only an Add clears the incoming ID. A Delete keeps it, so it reaches both the
            // delegate and the queued entries unchanged.
            if (multiNodeAction == MultiNodeAction.Add)
                kfuContract.User.ID = 0;

            var sender = kfuContract.SenderMachineName.ToLowerInvariant();
            var current = Environment.MachineName.ToLowerInvariant();
            if (CHelper.IsServerNameEqualToMachineName(sender, current) == false)
            {
                //update
                using (var dbHandler = new CDBFactory(SetupType.File).GetKeywordFilteringDB())
                {
                    if (dbHandler.Init(CHelper.GetAvapicfgDBPath()) == false)
                    {
                        _log.Error("Failed to initialize database...returning");
                        return;
                    }

                    // The delegate's result decides the outcome. A false result returns before the
                    // refresh and before any host is scheduled, just as the dedicated subject and
                    // body methods do.
                    if (modifyRuleUser(dbHandler, kfuContract.User) == false)
                    {
                        _log.Error("Failed to update database with new list...returning");
                        return;
                    }
                    _log.Info("Successfully added to local db");
                }
                CsForceRefresh();
            }

            //update other nodes
            var setup = CHelper.GetMasterServer().MultiNodeSetup;
            foreach (var host in setup.HostNames)
            {
                if (CHelper.IsServerNameEqualToMachineName(host.Server, current) == false &&
                    CHelper.IsServerNameEqualToMachineName(host.Server, sender) == false)
                {
                    _log.Info("Scheduling tx for [{0}]", host.Server);

                    // The caller's action is passed through, so the entries queued for other hosts
                    // match the operation done locally. Every entry uses the Users module.
                    CMultiNodeHandler.AddEntry(kfuContract.User,
                                               Module.ContentFiltering_KeywordFilteringUsers,
                                               multiNodeAction, host.Server,
                                               DateTime.UtcNow, DateTime.UtcNow);
                }
            }

            _log.Info("<< {0}()", methodName);
        }

        /// <summary>
        /// Applies a rule user that another node has pushed. It throws during a full update, clears
        /// the ID, adds the user locally and refreshes on success.
        /// </summary>
        public void AddToSlaveKeywordFilteringUser(KFUserContract kfuContract)
        {
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.ContentFiltering_KeywordFiltering))
                throw new Exception("A full update is running");
            _log.Info(">> AddToSlaveKeywordFilteringUser(Rule Name [{0}])", kfuContract.User.RuleDisplayName);

            if (CHelper.GetMasterServer().ConfigurationSync.IsKeywordFilteringEnabled == false)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info("<< AddToSlaveKeywordFilteringUser()");
                return;
            }

            kfuContract.User.ID = 0;

            _log.Info("Updating local database...");
            using (var dbHandler = new CDBFactory(SetupType.File).GetKeywordFilteringDB())
            {
                if (dbHandler.Init(CHelper.GetAvapicfgDBPath()) == false)
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< AddToSlaveKeywordFilteringUser()");
                    return;
                }

                if (dbHandler.AddRuleUser(kfuContract.User) == false)
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< AddToSlaveKeywordFilteringUser()");
                    return;
                }
                _log.Info("Updating local database...SUCCESS");
            }

            CsForceRefresh();
            _log.Info("<< AddToSlaveKeywordFilteringUser()");
        }

        /// <summary>
        /// Runs the shared master-side user flow with the Delete action and a delegate that calls
        /// DeleteRuleUser.
        /// </summary>
        public void DeleteFromMasterKeywordFilteringUser(KFUserContract kfuContract)
        {
            ModifyMasterKeywordFilteringUser(kfuContract, "DeleteFromMasterKeywordFilteringUser",
                                             MultiNodeAction.Delete,
                                             (dbHandler, users) => dbHandler.DeleteRuleUser(users));
        }

        /// <summary>
        /// Removes a rule user that another node has pushed. The incoming ID is passed to
        /// DeleteRuleUser unchanged.
        /// </summary>
        public void DeleteFromSlaveKeywordFilteringUser(KFUserContract kfuContract)
        {
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.ContentFiltering_KeywordFiltering))
                throw new Exception("A full update is running");
            _log.Info(">> DeleteFromSlaveKeywordFilteringUser(Rule Name [{0}])", kfuContract.User.RuleDisplayName);

            if (CHelper.GetMasterServer().ConfigurationSync.IsKeywordFilteringEnabled == false)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info("<< DeleteFromSlaveKeywordFilteringUser()");
                return;
            }

            _log.Info("Updating local database...");
            using (var dbHandler = new CDBFactory(SetupType.File).GetKeywordFilteringDB())
            {
                if (dbHandler.Init(CHelper.GetAvapicfgDBPath()) == false)
                {
                    _log.Error("Failed to initialize database...returning");
                    _log.Info("<< DeleteFromSlaveKeywordFilteringUser()");
                    return;
                }

                if (dbHandler.DeleteRuleUser(kfuContract.User) == false)
                {
                    _log.Error("Failed to update database with new list...returning");
                    _log.Info("<< DeleteFromSlaveKeywordFilteringUser()");
                    return;
                }

                _log.Info("Updating local database...SUCCESS");
            }

            CsForceRefresh();
            _log.Info("<< DeleteFromSlaveKeywordFilteringUser()");
        }

        /// <summary>
        /// Stores the sync timestamp for a module through the fully qualified ControlLists helper.
        /// A failure is only logged as an error and is not thrown, so callers carry on either way.
        /// </summary>
        private static void LogUpdateTimeStamp(Module module, DateTime timeStamp)
        {
            _log.Info("Updating local timestamp...");
            if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(module, timeStamp))
                _log.Info("Updating local timestamp...SUCCESS");
            else
                _log.Error("Updating local timestamp...FAILED");
        }

        /// <summary>
        /// Pulls the complete set of keyword filtering rules from the master into the local
        /// database, then refreshes and records the timestamp of the last rule received.
        /// </summary>
        public void InitializeKeywordFilteringDownload()
        {
            _log.Info(">> InitializeKeywordFilteringDownload()");

            if (CHelper.GetMasterServer().ConfigurationSync.IsKeywordFilteringEnabled == false)
            {
                _log.Info("Keyword Filtering is disabled...returning");
                _log.Info("<< InitializeKeywordFilteringDownload()");
                return;
            }

            // The method returns only when BeginUpdateSlave returns false and first-time sync is
            // ready. Example: if BeginUpdateSlave returns false before FirstTimeSyncReady is true,
            // the download still goes ahead. This return happens before the try block, so
            // EndUpdateSlave is not called on this path.
            if (
                TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.ContentFiltering_KeywordFiltering) == false &&
                TrxMonitor.FirstTimeSyncReady)
            {
                _log.Info("Another full update is running...returning");
                _log.Info("<< InitializeKeywordFilteringDownload()");
                return;
            }

            // From here on, the finally block ends the slave update on every exit, including the
            // early returns, a port conversion failure and any exception from the channel.
            try
            {
            var ms = CHelper.GetMasterServer();

            _log.Info("Connecting to master server...");
            var ccIp = ms.MultiNodeSetup.MasterServer;
            int ccPort;
            // RemotePort is stored as text. A value that is not an integer throws
            // InvalidOperationException before any connection is made.
            if (int.TryParse(ms.MultiNodeSetup.RemotePort, out ccPort) == false)
                throw new InvalidOperationException("Can not convert remote port to integer.");

            // The client channel is disposed when the using block ends, after all pages have been
            // read.
            var cf = CHelper.BuildChannelFactory(ccIp, ccPort);
            using (var channel = cf.GetClientChannel())
            {
                var masterSyncConfig = channel.Channel;

                // The total number of rules on the master bounds the paging loop below.
                var total = masterSyncConfig.GetKeywordFilteringSizeFromMaster();
                var newTimeStamp = DateTime.MinValue;
                // With a PageSize of 1, page N asks for the Nth rule alone. The loop condition
                // (PageNumber - 1) * PageSize < total gives this trace for a total of 3: pages 1,
                // 2 and 3 are fetched, and page 4 stops because 3 < 3 is false.
                var chunkSize = new ChunkSize { PageNumber = 1, PageSize = 1 };
                // 1 by 1 to ensure proper transfer
                _log.Info("Retrieving keyword filtering...");

                using (var dbHandler = new CDBFactory(SetupType.File).GetKeywordFilteringDB())
                {
                    if (dbHandler.Init(CHelper.GetAvapicfgDBPath()) == false)
                    {
                        _log.Error("Failed to initialize database...returning");
                        _log.Info("<< InitializeKeywordFilteringDownload()");
                        return;
                    }

                    // When total is 0, the loop never runs, so newTimeStamp stays at
                    // DateTime.MinValue and that value is still stored by LogUpdateTimeStamp.
                    while ((chunkSize.PageNumber - 1) * chunkSize.PageSize < total)
                    {
                        var kfc = masterSyncConfig.GetKeywordFilteringFromMaster(chunkSize);
                        // AddOrUpdateWholeRule is called, so rules already in the local database
                        // are overwritten rather than duplicated. A failure returns midway,
                        // leaving the earlier pages written but with no refresh and no timestamp
                        // update.
                        if (dbHandler.AddOrUpdateWholeRule(kfc.ContentRule) == false)
                        {
                            _log.Error("Failed to update database with new list...returning");
                            _log.Info("<< InitializeKeywordFilteringDownload()");
                            return;
                        }
                        // Each page overwrites the value, so the timestamp kept is the one from
                        // the last rule fetched.
                        newTimeStamp = kfc.NewUpdateDate;

                        chunkSize.PageNumber++;
                    }
                }

                // The refresh runs only after every page has been written and the database handler
                // has been disposed.
                CsForceRefresh();
                _log.Info("Retrieving keyword filtering...SUCCESS");

                // The timestamp is stored after the refresh, and a failure to store it is only
                // logged.
                LogUpdateTimeStamp(Module.ContentFiltering_KeywordFiltering, newTimeStamp);
                _log.Info("<< InitializeKeywordFilteringDownload()");
            }
            }
            finally
            {
            // Ends the slave update for the whole-rule module, which is the key that the
            // slave-side methods check before they throw.
            TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.ContentFiltering_KeywordFiltering);
            }
        }
    }
}
