/*
 * Sends one page of [Transfers] rows to the master or to a named slave node, then removes each
 * handled row from the local table. TransferRecords builds a TransferModel for each row and routes
 * it. SMTP user rows go straight to the master's SMTP methods, rows without a destination go to
 * the module's handler against the master, and rows with a destination go to the handler over a
 * channel built for that node. The outcome then decides, in LogAndDeleteFromTransfersTable,
 * whether the local timestamp is updated and the row deleted, or the row is kept for a later pass.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.ServiceModel;
using MEC.Configuration.Base;
using System.Text;
using System.Xml;
using ZalriNia.Logger;
using ZalriNia.Utilities.WCF;
using ZalriNia.ControlLists;

namespace ZalriNia.CentralizedConfiguration
{
    internal class RecordTransferManager : IRecordTransferManager
    {
        private static readonly ILoggerEx _log = LogManager.GetLogger("Multinode.Transfers");
        private static readonly ILoggerEx _logItem = LogManager.GetLogger("Multinode.Transfers.Items");

        private readonly MultiNodeTransfer _multiNodeTransfer;
        private readonly CTransfersMonitor _transferMonitor;
        private readonly string _connectionString;
        public RecordTransferManager(MultiNodeTransfer multiNodeTransfer, CTransfersMonitor transferMonitor, string connectionString)
        {
            _multiNodeTransfer = multiNodeTransfer;
            _transferMonitor = transferMonitor;
            _connectionString = connectionString;
        }

        /// <summary>
        /// Processes rows in order and checks IsExiting under the shared lock before each one, so
        /// an exit request stops the page between rows. bTransferSuccess is reset to true for every
        /// row, so a row is deleted unless its own handling reports a failure.
        /// </summary>
        public void TransferRecords(DataTable dtTransfers, ISynchronizedConfiguration master, CentralizationObj centeralizationSettings, IDictionary<Module, IMultiNodeTransferHandler> transferHandlers)
        {
            if (dtTransfers == null) throw new ArgumentNullException("dtTransfers");

            var bTransferSuccess = true;
            foreach (DataRow row in dtTransfers.Rows)
            {
                bTransferSuccess = true;
                lock (_multiNodeTransfer.TransferRecordLockObject)
                {
                    if (_multiNodeTransfer.IsExiting)
                    {
                        return;
                    }
                }

                //Get transfer information from db
                var transferModel = new TransferModel
                                        {
                                            Module = (Module) row["SourceModule"],
                                            Action = (MultiNodeAction) row["Action"],
                                            LastUpdate = (DateTime) row["DateInputted"],
                                            Destination = (string) row["DestNode"],
                                            PrevTimestamp = (DateTime) row["PrevTimestamp"],
                                            XML = row["XML"] != null ? row["XML"].ToString() : null
                                        };

                // The casts above need non-null values of matching types; a DBNull in
                // SourceModule, Action, DateInputted, DestNode or PrevTimestamp throws out of
                // TransferRecords.
                _logItem.Info("Module: {0}, Act: {1}, Dt: {2}", transferModel.Module, transferModel.Action, transferModel.LastUpdate.ToString("dd/MM/yyyy HH:mm:ss.fff"));
                switch (transferModel.Module)
                {
                    case Module.SmtpUser:
                        bTransferSuccess = ProcessSMTPUser(master, bTransferSuccess, transferModel);
                        break;
                    default:
                        // A module with no registered handler is not sent anywhere, but
                        // bTransferSuccess stays true, so the row is still deleted and its
                        // timestamp updated.
                        if (!transferHandlers.ContainsKey(transferModel.Module)) break;
                        var handler = transferHandlers[transferModel.Module];
                        // The settings are attached only on the handler path, because the handlers
                        // read them from the model.
                        transferModel.CentralizationSettings = centeralizationSettings;
                        if (String.IsNullOrWhiteSpace(transferModel.Destination))
                        {
                            bTransferSuccess = ProcessHandlerWithoutDestination(master, transferModel, handler);
                        }
                        else
                        {
                            // A false return means a full update is running for that node and
                            // module. continue skips LogAndDeleteFromTransfersTable, so the row
                            // stays in the table for a later timer pass.
                            if (!TryProcessHandlerWithDestination(master, transferModel, handler, out bTransferSuccess)) continue;
                        }
                        break;
                }
                LogAndDeleteFromTransfersTable(bTransferSuccess, row);
            }
        }

        /// <summary>
        /// Returns true whenever the row's outcome is settled, with bTransferSuccess telling the
        /// caller whether to delete the row. An unknown node or a module disabled locally or on the
        /// master counts as settled success, so those rows are dropped.
        /// </summary>
        private bool TryProcessHandlerWithDestination(ISynchronizedConfiguration master,
                                                      TransferModel transferModel,
                                                      IMultiNodeTransferHandler handler,
                                                      out bool bTransferSuccess)
        {
            bTransferSuccess = true;
            // The destination is matched by exact server name against the host names in the
            // settings returned by CHelper.GetMasterServer.
            var destinationHost = CHelper.GetMasterServer().MultiNodeSetup.HostNames.FirstOrDefault(host => host.Server == transferModel.Destination);
            if (destinationHost == null)
            {
                _logItem.Warn("Node [{0}] not found, dropping TX entry", transferModel.Destination);
                return true;
            }

            if (_transferMonitor.IsFullUpdateRunning(transferModel.Destination, transferModel.Module))
            {
                _logItem.Info("Currently a full update is running. Will skip sending the current entry for now. Server Name [{0}] Module [{1}]", transferModel.Destination, transferModel.Module);
                return false;
            }

            _transferMonitor.LogRunningTransfers(_log);

            // A new channel factory and client channel are built for each row, and the channel is
            // disposed when the using block ends.
            var channelFactory = CHelper.BuildChannelFactory(destinationHost);
            using (var remote = channelFactory.GetClientChannel())
            {
                // The handler is called only when the module is enabled both in the local
                // configuration sync and on the master.
                if (CHelper.IsLocalModuleEnabled(transferModel.CentralizationSettings.ConfigurationSync, transferModel.Module))
                {
                    var remoteChannel = remote.Channel;
                    if (master.IsModuleEnabled(transferModel.Module))
                    {
                        try
                        {
                            bTransferSuccess = handler.InvokeOnSlave(
                                transferModel.CentralizationSettings,
                                remoteChannel,
                                transferModel.Module,
                                transferModel.Action,
                                transferModel.XML,
                                transferModel.LastUpdate,
                                transferModel.PrevTimestamp);
                        }
                        catch (Exception ex)
                        {
                            _logItem.Error("Failed to transfer entry: {0}", ex);
                            bTransferSuccess = false;
                        }
                    }
                    else
                    {
                        _logItem.Info("Module is disabled on master...skip sending");
                    }
                }
                else
                {
                    _logItem.Info("Module is disabled locally...skip sending");
                }
            }
            return true;
        }

        /// <summary>
        /// Any exception from the handler becomes a false result, so the row is kept in the table
        /// for a later pass.
        /// </summary>
        private static bool ProcessHandlerWithoutDestination(ISynchronizedConfiguration master, TransferModel model, IMultiNodeTransferHandler handler)
        {
            try
            {
                return handler.Invoke(model.CentralizationSettings, master, model.Module, model.Action, model.XML, model.LastUpdate);
            }
            catch (Exception ex)
            {
                _logItem.Error("Failed to transfer entry: {0}", ex);
                return false;
            }
        }

        /// <summary>
        /// bTransferSuccess arrives as true from TransferRecords and changes only when the master
        /// call fails. Deserialization runs before the try, so malformed XML throws out of
        /// TransferRecords instead of marking the row as failed. Actions other than Insert and
        /// Delete make no call and still return success.
        /// </summary>
        private bool ProcessSMTPUser(ISynchronizedConfiguration master, bool bTransferSuccess, TransferModel model)
        {
            var smtpUsers = (List<SmtpUser>)Deserialize(typeof(List<SmtpUser>), model.XML);
            var smtpUserContract = new SUContract();
            smtpUserContract.SmtpUsers = smtpUsers;
            smtpUserContract.NewUpdateDate = model.LastUpdate;
            try
            {
                if (model.Action == MultiNodeAction.Insert)
                {
                    _logItem.Info("Calling AddToMasterSMTPUser...");
                    master.AddToMasterSMTPUser(smtpUserContract);
                }
                else if (model.Action == MultiNodeAction.Delete)
                {
                    _logItem.Info("Calling DeleteFromMasterSMTPUser...");
                    master.DeleteFromMasterSMTPUser(smtpUserContract);
                }

                _logItem.Info("Call to master successed!");
            }
            catch (Exception ex)
            {
                _logItem.Error("Call to master Failed. Error Message: {0}", ex.Message);
                _logItem.Error("Full Error Details: {0}", ex.ToString());
                bTransferSuccess = false;
            }
            return bTransferSuccess;
        }

        /// <summary>
        /// On success, the module's local timestamp is set to the row's DateInputted and the row is
        /// then deleted by Id; a failed timestamp update is logged, but the delete still happens.
        /// On failure, the row is kept and a one-line summary goes to the main log.
        /// </summary>
        private void LogAndDeleteFromTransfersTable(bool bTransferSuccess, DataRow row)
        {
            var module = (Module)row["SourceModule"];
            var action = (MultiNodeAction)row["Action"];
            var dateInputted = (DateTime)row["DateInputted"];
            if (bTransferSuccess)
            {
                _logItem.Info("Updating local timestamp...");
                if (ZalriNia.ControlLists.CHelper.UpdateLocalTimestamp(module, dateInputted))
                {
                    _logItem.Info("Updating local timestamp...SUCCESS");
                }
                else
                {
                    _logItem.Error("Updating local timestamp...FAILED!!");
                }
                _logItem.Info("Deleting entry from transfers table...");
                DeleteFromTransfersTable(Convert.ToInt64(row["id"]));
                _logItem.Info("Deleting entry from transfers table...SUCCESS");
            }
            else
            {
                _logItem.Info("Since there was a failure, the entry will not be deleted from the transfers table.");
                _log.Info("A failure was encountered for item (Module: {0}, Act: {1}, Dt: {2}). Check Items log for more details.",
                          module, action, dateInputted.ToString("dd/MM/yyyy HH:mm:ss.fff"));
            }
        }

        /// <summary>
        /// Reads the UTF-8 XML with default reader quotas, using the serializer that
        /// DataContractSerializerFactory returns for the type.
        /// </summary>
        private object Deserialize(Type type, string xml)
        {
            using (var xmlStream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                var reader = XmlDictionaryReader.CreateTextReader(xmlStream, Encoding.UTF8, new XmlDictionaryReaderQuotas(), null);
                var serializer = DataContractSerializerFactory.GetSerializer(type);
                return serializer.ReadObject(reader);
            }
        }

        /// <summary>
        /// Errors are logged together with the SQL text and parameters and are not rethrown, so the
        /// caller cannot tell whether the delete ran.
        /// </summary>
        private void DeleteFromTransfersTable(Int64 id)
        {
            using (var connection = new SqlCeConnection(_connectionString))
            {
                using (var del = new SqlCeCommand("DELETE FROM [Transfers] WHERE [Id] = ?", connection))
                {
                    del.Parameters.Add(new SqlCeParameter("id", id));
                    try
                    {
                        connection.Open();
                        del.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        _log.Info("Deleting entry from transfers table...FAILED!");
                        _log.Error("Error while deleting from transfers database. Error Message: {0}", ex.Message);
                        _log.Error("Full Error Details: {0}", ex.ToString());

                        _log.Error("SQL Text: {0}", del.CommandText);
                        foreach (SqlCeParameter param in del.Parameters)
                        {
                            _log.Error("Parameter: Name: [{0}] Value [{1}]", param.ParameterName, param.Value);
                        }
                    }
                }
            }
        }
    }
}
