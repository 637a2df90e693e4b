/*
 * Moves pending rows from the local SQL Server Compact [Transfers] table to the master server, one
 * page at a time. ExecuteTransfers first counts the rows and reads the master's address from the
 * centralization settings. It then opens one WCF client channel, tests it, loads the first page
 * with TryGetPendingTransfers and walks the remaining pages with TryTransferRecords. Every page is
 * held in the same DataSet table and passed to RecordTransferManager.TransferRecords through a
 * closure that captures the channel, settings and handlers. A step that fails is logged and ends
 * the run, except a failed connection test, whose exception leaves the method.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.ServiceModel;
using ZalriNia.Logger;
using ZalriNia.Utilities.WCF;
using MEC.Configuration.Base;
using ZalriNia.ControlLists;

using ZalriNia.CentralizedConfiguration;

namespace ZalriNia.CentralizedConfiguration
{
    internal class MultiNodeTransferManager : IMultiNodeTransferManager
    {
        private static readonly ILoggerEx _log = LogManager.GetLogger("Multinode.Transfers");

        private readonly MultiNodeTransfer _multiNodeTransfer;
        /// <summary>
        /// Built in the constructor from the same transfer object and connection string, so both
        /// classes read and delete rows in one database.
        /// </summary>
        private readonly IRecordTransferManager _recordTransferManager;
        private readonly string _connectionString;
        public MultiNodeTransferManager(MultiNodeTransfer multiNodeTransfer, CTransfersMonitor transferMonitor, string connectionString)
        {
            _multiNodeTransfer = multiNodeTransfer;
            _connectionString = connectionString;
            _recordTransferManager = new RecordTransferManager(multiNodeTransfer, transferMonitor, _connectionString);
        }

        /// <summary>
        /// Runs one full pass over the pending rows. It returns quietly when the count, the
        /// settings or a page query fails, and throws when the master does not answer the
        /// connection test.
        /// </summary>
        public void ExecuteTransfers(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            int totalItemsCount;
            // When the count fails, the error is already logged; nothing else is attempted and no
            // entry log line is written.
            if (!TryGetItemsCount(out totalItemsCount)) return;

            _log.Info(">> ExecuteTransfers()");

            _log.Info("Total number of records waiting to be transfered: {0}", totalItemsCount);


            ChannelFactory<ISynchronizedConfiguration> channelFactory;
            CentralizationObj centeralizationSettings;
            try
            {
                _log.Info("Loading master connection settings ...");
                centeralizationSettings = _multiNodeTransfer.RemotingHelper.GetCentralizationSettings();

                var remoteAddress = centeralizationSettings.MultiNodeSetup.MasterServer;
                // RemotePort goes through Convert.ToInt32, so a non-numeric value throws here and
                // is handled by the catch below like any other settings failure.
                var remortPort = Convert.ToInt32(centeralizationSettings.MultiNodeSetup.RemotePort);
                channelFactory = CHelper.BuildChannelFactory(remoteAddress, remortPort);           
            }
            catch (Exception ex)
            {
                _log.Error("Loading master connection settings ... FAILED");
                _log.Error("Could not create connection to master. Warning Message: {0}", ex.Message);
                _log.Error("Warning details: {0}", ex.ToString());
                _log.Info("<< ExecuteTransfers()");
                return;
            }

            // The client channel is disposed when this block ends, including on the early returns
            // below.
            using (var masterClient = channelFactory.GetClientChannel())
            {               
                // TestConnection rethrows, so a failed test leaves ExecuteTransfers with the
                // exception before any page is read; the timer's Elapsed handler catches and logs
                // it.
                TestConnection(masterClient.Channel);

                var pageSize = Cfg.BatchSize;
                // With 250 rows and a batch size of 100, Math.Ceiling(2.5) gives 3 pages. Page 1
                // comes from TryGetPendingTransfers, and pages 2 and 3 come from the loop in
                // TryTransferRecords.
                var pageTotalNumber = Math.Ceiling((double)totalItemsCount / pageSize);
                var dtTransfers = new DataSet();

                // The lambda looks up dtTransfers.Tables["Transfers"] each time it runs, so it
                // always sends whichever page was loaded into the shared table last.
                Action transferRecordAction =
                    () =>
                    {
                        _recordTransferManager.TransferRecords(dtTransfers.Tables["Transfers"], masterClient.Channel, centeralizationSettings, transferHandlers);                       
                    };

                // The first page must be loaded before TryTransferRecords runs, because that
                // method sends it without querying and uses its last Id as the paging key.
                if (!TryGetPendingTransfers(pageSize, dtTransfers)) return;
                if (!TryTransferRecords(pageTotalNumber, dtTransfers, transferRecordAction)) return;
            }
            _log.Info("<< ExecuteTransfers()");
        }

        private static void TestConnection(ISynchronizedConfiguration master)
        {
            try
            {
                _log.Info("Testing connection to master server...");
                master.TestConnection();
                _log.Info("Testing connection to master server...SUCCESS");
            }
            catch (Exception ex)
            {
                _log.Warn("Testing connection to master server...FAILED");
                _log.Warn("Warning details: {0}", ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Sends the already loaded first page, then for each later page clears the table and
        /// refills it with the rows whose Id follows the previous page's last Id. Returns false
        /// only when a page query throws; an empty page stops the loop but still returns true.
        /// </summary>
        private bool TryTransferRecords(double pageTotalNumber, DataSet dtTransfers, Action transferRecordAction)
        {
            var pageIndex = 1;
            var pageSize = Cfg.BatchSize;
            _log.Info("Pages size: {0}", pageSize);
            _log.Info("Page {0}/{1} - Records waiting to be transfered...", pageIndex, pageTotalNumber);
            // transfer the first records just loaded with the initial select statement
            transferRecordAction();
            _log.Info("Page {0}/{1} - Done transfering records", pageIndex, pageTotalNumber);
            pageIndex++;
            // pageTotalNumber is the double from Math.Ceiling; with zero or one page the loop body
            // never runs, so only the first page is sent.
            for (; pageIndex <= pageTotalNumber; pageIndex++)
            {
                // The last Id of the page just sent is read before the rows are cleared. Rows that
                // failed and stayed in the database are not selected again in this pass, because
                // the next query starts after this Id.
                var prevPageLastIndex = dtTransfers.Tables["Transfers"].Rows.Count;
                var prevPageLastId = dtTransfers.Tables["Transfers"].Rows[prevPageLastIndex - 1]["Id"].ToString();

                // Clearing the rows keeps the table and its schema, so Fill below appends the new
                // page into the same table the lambda reads.
                dtTransfers.Tables["Transfers"].Rows.Clear();
                try
                {
                    // Only the page size is formatted into the SQL text; the last Id is passed
                    // through the positional ? parameter.
                    var pageSelectSql = string.Format("SELECT TOP({0}) * FROM [Transfers] WHERE [Id] > ? ORDER BY [Id] ASC", pageSize);
                    using (var connection = new SqlCeConnection(_connectionString))
                    {
                        using (var cmdS = new SqlCeCommand(pageSelectSql, connection))
                        {
                            cmdS.Parameters.Add(new SqlCeParameter("id", Convert.ToInt64(prevPageLastId)));
                            using (var adapter = new SqlCeDataAdapter(cmdS))
                            {
                                adapter.Fill(dtTransfers, "Transfers");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Error while retrieving records from page {0}. Error Message: {1}", pageIndex, ex.Message);
                    _log.Error("Full error details: {0}", ex.ToString());
                    _log.Info("<< TryTransferRecords()");
                    return false;
                }

                // An empty page means fewer rows remain than the starting count predicted. The
                // loop stops here, since the next pass needs a last row to page from.
                if (dtTransfers.Tables["Transfers"].Rows.Count == 0)
                {
                    _log.Warn("No records found in this page. A problem might have occured during the transfer.");
                    break;
                }
                _log.Info("Page {0}/{1} - Records waiting to be transfered...", pageIndex, pageTotalNumber);
                transferRecordAction();
                _log.Info("Page {0}/{1} - Done transfering records", pageIndex, pageTotalNumber);
            }
            return true;
        }

        /// <summary>
        /// Fills the first page, ordered by Id, into the "Transfers" table of the given DataSet,
        /// creating that table on first use. The adapter opens and closes the connection itself.
        /// </summary>
        private bool TryGetPendingTransfers(int pageSize, DataSet dtTransfers)
        {
            var selectTopSql = string.Format("SELECT TOP({0}) * FROM [Transfers] ORDER BY [Id]", pageSize);
            try
            {
                using (var connection = new SqlCeConnection(_connectionString))
                {
                    using (var cmdS = new SqlCeCommand(selectTopSql, connection))
                    {
                        using (var adapter = new SqlCeDataAdapter(cmdS))
                        {
                            adapter.Fill(dtTransfers, "Transfers");
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                _log.Error("Error while retrieving first page of records. Error Message: {0}", ex.Message);
                _log.Error("Full error details: {0}", ex.ToString());
                _log.Error("Query: {0}", selectTopSql);
                _log.Info("<< TryGetPendingTransfers()");
                return false;
            }
        }

        /// <summary>
        /// Counts every row in [Transfers]. On failure it logs and returns false, and
        /// totalItemsCount stays at 0.
        /// </summary>
        private bool TryGetItemsCount(out int totalItemsCount)
        {
            totalItemsCount = 0;
            try
            {
                using (var connection = new SqlCeConnection(_connectionString))
                {
                    using (var countTransfers = new SqlCeCommand("SELECT count(*) FROM [Transfers]", connection))
                    {
                        connection.Open();
                        totalItemsCount = (int)countTransfers.ExecuteScalar();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error while retrieving the number of transfer records. Error Message: {0}", ex.Message);
                _log.Error("Full error details: {0}", ex.ToString());
                _log.Info("<< TryGetItemsCount()");
                return false;
            }
        }
    }
}
