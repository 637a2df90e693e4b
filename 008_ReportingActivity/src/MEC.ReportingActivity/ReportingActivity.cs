/*
 * Turns scanned email items into report entries and writes them through one ReportWriter backed by
 * JET or SQL Server. Init, or a later LoadConfiguration, reads the suite configuration: enabled
 * flag, administrator email, backend factory and local domains. It also marks the writer for
 * setup, which ProcessItem then performs lazily on the next item. ProcessItem builds a ReportEntry
 * from the item's properties, classifies sender and recipients as local or not, attaches spam or
 * malware threats and writes the entry. On an insertion failure it keeps a retry counter on the
 * item and rethrows until the counter runs out. LoadConfiguration must run before ProcessItem,
 * since IsLocal needs the domain list.
 */
using System;
using System.Linq;
using System.Security.AccessControl;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using ZalriNia.Configuration;
using ZalriNia.Configuration.Model;
using ZalriNia.Configuration.Sections;
using ZalriNia.Logger;
using ZalriNia.Reporting;
using ZalriNia.Utilities.Collections;
using MEC.QAS;
using Microsoft.Win32;
using LANDETROCryptoStub;

namespace MEC.ReportingActivity
{
    public class ReportingActivity
    {
        private static readonly ILoggerEx Log = LogManager.GetLogger("ReportingActivity");
        /// <summary>
        /// A separate "ReportingFailures" log receives the details of entries that failed to
        /// insert.
        /// </summary>
        private static readonly ILoggerEx LogReportingFailures = LogManager.GetLogger("ReportingFailures");

        private readonly ReportWriter _reportWriter;
        /// <summary>
        /// Only affects logging; it is cleared at the end of every LoadConfiguration.
        /// </summary>
        private bool _firstTimeLoad = true;
        
        /// <summary>
        /// Exposes the configured flag; ProcessItem itself does not check it.
        /// </summary>
        public   bool Enabled { get {return _reportingEnabled; } }
        private  bool _reportingEnabled;
        
        /// <summary>
        /// Limits the not-working notice to one per run of schema-mismatch failures, until a setup
        /// succeeds.
        /// </summary>
        private  bool _bRepNotifSent;
        private  string _administratorEmail;
        private  ReportingBackendType _currentBackendType;
        private  IReportingDataAccessLayerFactory _currentFactory;
        /// <summary>
        /// Set by LoadConfiguration and cleared after a successful SetupReportWriter, so the writer
        /// is rebuilt once per configuration load.
        /// </summary>
        private  bool _setupReportWriter;
        /// <summary>
        /// Lowercased domain names filled by LoadConfiguration; null until then.
        /// </summary>
        private System.Collections.Generic.List<string> _localDomains;

        public ReportingActivity()
        {
            _reportWriter = new ReportWriter();
        }

        public void Init()
        {
            Log.Info("ReportingActivity::Init >>");
            LoadConfiguration();
            Log.Info("ReportingActivity::Init <<");
        }
        protected bool IsLocal(string sUser)
        {
            int i = sUser.IndexOf('@');
            if (i == -1)
                return false;
            string sDomain = sUser.Substring(i + 1);

            return _localDomains.Contains(sDomain.ToLower());
        }

        public void ProcessItem(Item item)
        {
            Log.Info("ReportingActivity::ProcessItem >>");
            // Setup happens on the first item after a configuration load. If it throws, the flag
            // stays true and the next item retries setup.
            if (_setupReportWriter)
            {
                Log.Info("Setting up report writer ...");
                SetupReportWriter();
                _setupReportWriter = false;
            }

            var rec = new ReportEntry();
            // Items without a unique email ID are skipped without writing anything. A non-GUID
            // value makes Guid.Parse throw.
            var fUuid = (string)item.Properties[ItemSchema.PROPID_ItemUniqueEmailId] ?? string.Empty;
            if (string.IsNullOrEmpty(fUuid))
            {
                Log.Error("ProcessItem:: Unique email ID is missing :(");
                return;
            }

            var emailId = System.Guid.Parse(fUuid);
            rec.Id = emailId;
            Log.Info("ProcessItem:: ID {0}", emailId);
            rec.MessageId = (string)item.Properties[ItemSchema.PROPID_ItemMessageId] ?? string.Empty;
            Log.Info("ProcessItem:: MessageID {0}", rec.MessageId);
            rec.Subject = (string)item.Properties[ItemSchema.PROPID_ItemSubject] ?? string.Empty;
            Log.Info("ProcessItem:: Subject {0}", rec.Subject);
            rec.Size = ItemHelpers.GetValue<long>(item, ItemSchema.PROPID_ItemSize, 0);
            Log.Info("ProcessItem:: Size {0}", rec.Size);

            // The sender name is the fallback when no sender address is present.
            var senderAddress = ItemHelpers.GetValue<string>(item, ItemSchema.PROPID_ItemSenderEmailAddress, string.Empty);
            if (string.IsNullOrEmpty(senderAddress))
            {
                senderAddress = (string) item.Properties[ItemSchema.PROPID_ItemSenderName] ?? string.Empty;
            }
            Log.Info("Sender Address - [{0}]", senderAddress);
            rec.Sender = new ReportingEmailAddress(senderAddress, IsLocal(senderAddress));
            Log.Info("ProcessItem:: Sender {0}", rec.Sender.Address);

            // The current time is used when the item has no scan time.
            rec.ScanDateTime = (System.DateTime)(item.Properties[ItemSchema.PROPID_ItemScanDateTime] ?? System.DateTime.Now);
            Log.Info("ProcessItem:: Scan Date/Time {0}", rec.ScanDateTime);
            // Holding is the direction used when the item has none.
            rec.Direction = ItemHelpers.GetValue<MessageDirection>(item, ItemSchema.PROPID_ItemScanDirection,
                                                                   MessageDirection.Holding);
            Log.Info("ProcessItem:: Direction {0}", rec.Direction);

            var addrTo = ItemHelpers.GetValue<string> (item, ItemSchema.PROPID_ItemAddrTo, string.Empty).ToLower();
            var addrCc = ItemHelpers.GetValue<string> (item, ItemSchema.PROPID_ItemAddrCc, string.Empty).ToLower();
            if (addrTo.Length != 0 && addrCc.Length != 0 && !addrTo.EndsWith(";"))
                addrTo += ",";
            addrTo += addrCc;
            Log.Info("ProcessItem:: Raw Address List {0}", addrTo);
            // An item with no recipients at all is not reported.
            if (string.IsNullOrEmpty(addrTo))
                return;

            if (addrTo.StartsWith("smtp:"))
            {
                addrTo = addrTo.Replace("smtp:", "").Replace(';', ',');
            }

            // Each comma-separated piece becomes a recipient. An empty piece from a trailing comma
            // still becomes an entry.
            rec.Recipients.AddRange(addrTo.Split(new []{','}).Select(addr => 
                new ReportingEmailAddress(addr, IsLocal(addr))));

            var threatInfo = ItemHelpers.GetValue<string>(item, ItemSchema.PROPID_ItemThreatReport, null);
            var threats = new System.Collections.Generic.List<IThreatInfo>();
            // Without a threat report, at most one spam threat is added, and only when both a
            // known plugin ID and a block reason are present.
            if (string.IsNullOrEmpty(threatInfo))
            {
                // We'll get ID from here if threatReport wasn't present.
                var blockReason = ItemHelpers.GetValue<string>(item, ItemSchema.PROPID_ReportingBlockReason, null);
                var pluginId = ItemHelpers.GetValue<ReportingAntispamPluginId>(item, ItemSchema.PROPID_ReportingPluginId, ReportingAntispamPluginId.Unknown);
                Log.Info("Reporting Info [{0} / '{1}']", pluginId, blockReason == null ? "<na>" : blockReason);
                if (pluginId != ReportingAntispamPluginId.Unknown && !string.IsNullOrEmpty(blockReason))
                {
                    threats.Add(new SpamThreatInfo()
                    {
                        BlockReason = blockReason,
                        IsTopThreat = true,
                        PluginId = pluginId,
                    });
                }
            }
            else
            {
                Log.Info("Parsing threat report ...");
                // The threat report is XML loaded into a ThreatReport dataset; each threat row
                // becomes a malware threat.
                using (var threatXml = new ThreatReport())
                using (var reader = new StringReader(threatInfo))
                {
                    threatXml.ReadXml(reader);
                    // Only the first row is marked as the top threat; every later row gets false.
                    var isTopThreat = true;
                    foreach (ThreatReport.threatRow dbRow in threatXml.threat)
                    {
                        threats.Add(new MalwareThreatInfo()
                                    {
                                        BlockReason = dbRow.threatdetail,
                                        IsTopThreat = isTopThreat,
                                        PluginId = (ReportingMalwarePluginId) dbRow.threatpluginid
                                    });
                        if (isTopThreat)
                        {
                            isTopThreat = false;
                        }
                    }
                }
                Log.Info("Parsing threat report ... done");
            }

            if (threats.Count > 0)
                rec.Threats.AddRange(threats);

            
            Log.Info("Writing report entry ...");
            try
            {
                _reportWriter.Write(rec);
            }
            catch (ReportingBackendFailedInsertion ex)  
            {
                Log.Error("Failed to insert reporting data...See log file [ReportingFailures]");
                LogReportingFailures.Info("----------------------------------------------------------------------------");
                LogReportingFailures.Error("Failed to insert reporting data...");
                
                // -1 means no earlier failure is recorded on the item. The logged attempt number
                // is tries + 2, so a first failure logs 1.
                var tries = ItemHelpers.GetValue<int>(item, ItemSchema.PROPID_ReportingFailedQueueTries, -1);
                LogReportingFailures.Error("Number of tries: [{0}]", tries + 2);
                
                LogReportingFailures.Info("Email Message ID [{0}]", rec.MessageId);

                // The full entry is dumped only on the first failure, to avoid repeating it on
                // retries.
                if (tries == -1)
                {
                    LogReportingFailures.Info("Email GUID [{0}]", rec.Id);
                    LogReportingFailures.Info("Email Direction [{0}]", rec.Direction);
                    LogReportingFailures.Info("Email DateTime [{0}]", rec.ScanDateTime);
                    LogReportingFailures.Info("Email Sender - Address [{0}]", rec.Sender.Address);
                    LogReportingFailures.Info("Email Sender - Is Local [{0}]", rec.Sender.IsLocal);
                    LogReportingFailures.Info("Email Size [{0}]", rec.Size);
                    LogReportingFailures.Info("Email Subject [{0}]", rec.Subject);

                    foreach (var threat in rec.Threats)
                    {
                        LogReportingFailures.Info("Email Threat - Block Reason [{0}]", threat.BlockReason);
                        LogReportingFailures.Info("Email Threat - Is Top Threat [{0}]", threat.IsTopThreat);
                        LogReportingFailures.Info("Email Threat - Native Plugin ID [{0}]", threat.NativePluginId);
                    }

                    foreach (var recipient in rec.Recipients)
                    {
                        LogReportingFailures.Info("Email Recipients - Address [{0}]", recipient.Address);
                        LogReportingFailures.Info("Email Recipients - Is Local [{0}]", recipient.IsLocal);
                    }
                }
                
                // Counter trace: -1, 0 and 1 become 0, 1 and 2, are stored on the item and
                // rethrown. A stored 2 becomes 3, so the fourth failure is logged and swallowed
                // and the item completes unreported.
                if ((tries = tries + 1) < 3)
                {
                    // Try a couple of times before giving up.
                    LogReportingFailures.Error("Setting tries to property bag");
                    item.Properties[ItemSchema.PROPID_ReportingFailedQueueTries] = tries;

                    LogReportingFailures.Error("Rethrowing error...");
                    // The inner exception is thrown so the caller sees the underlying backend
                    // error; the counter is already stored on the item.
                    throw ex.InnerException;    // rethrow
                }
            }

            Log.Info("ReportingActivity::ProcessItem <<");
        }

        /// <summary>
        /// Can be called again whenever the configuration changes. It replaces the factory and
        /// domain list and forces a writer setup on the next item.
        /// </summary>
        public void LoadConfiguration()
        {
            Log.Info(">> LoadConfiguration");
            if (_firstTimeLoad)
            {
                Log.Info("First time load ...");
            }
            
            var suitePath = ConfigurationManager.AppSettings["SuitePath"];
            var productPath = ConfigurationManager.AppSettings["ProductPath"];

            Log.Info("Suite Path: {0}", suitePath != null ? suitePath : "<null>");
            Log.Info("Product Path: {0}", productPath != null ? productPath : "<null>");
            Log.Info("MiddleQueuePath Path: {0}", productPath != null ? productPath : "<null>");

            // Settings are read from the configuration at the SuitePath app setting; the config
            // object is disposed after use.
            using (var config = ConfigurationFactory.Open(suitePath))
            {
                Log.Info("Backend Type: [{0}]", config.Reporting.BackendType);
                _reportingEnabled = config.Reporting.IsEnabled;
                _administratorEmail = config.AdministratorEmail;
                // Any other backend type leaves _currentFactory as it was, which is null on the
                // first load.
                switch (config.Reporting.BackendType)
                {
                    case ReportingBackendType.JET:
                        Log.Info("Using JET Factory [{0}]", config.Reporting.Path);
                        _currentFactory = ReportingDataAccessLayerFactory.UsingJet(config.Reporting.Path);
                        break;
                    case ReportingBackendType.MsSql:
                        Log.Info("Setting up SQL Server connection ...");
                        // The stored password is decrypted before it goes into the connection
                        // string.
                        var builder = new SqlConnectionStringBuilder
                                          {
                                              DataSource = config.Reporting.Server,
                                              InitialCatalog = config.Reporting.DatabaseName,
                                              UserID = config.Reporting.Username,
                                              Password = LANDETROCrypto.SimpleDecrypt("{CRYPTO-KEY-PLACEHOLDER}",
                                                                                 config.Reporting.Password)
                                          };
                        // For logging only, every occurrence of the password text is replaced by
                        // "****". An empty password is logged as is, and the factory still gets
                        // the unmasked string.
                        var password = builder.Password.Length != 0 ? builder.ToString().Replace(builder.Password, "****") : builder.ToString();
                        Log.Info("Using MsSQL Factory [{0}]", password);
                        _currentFactory = ReportingDataAccessLayerFactory.UsingMsSql(builder.ToString());
                        Log.Info("Setting up SQL Server connection ... done");
                        break;
                }

                _currentBackendType = config.Reporting.BackendType;

                // Set even when the backend type matched no case, so setup uses whatever factory
                // is current.
                _setupReportWriter = true;
                _localDomains = config.LocalDomains.Select(ld => ld.Domain.ToLower()).ToList();
            }

            _firstTimeLoad = false;

            Log.Info("<< LoadConfiguration");
        }

        /// <summary>
        /// Points the writer at the current factory. Success re-arms the notification flag. A
        /// schema mismatch sends the administrator notice once, then rethrows so the item fails and
        /// _setupReportWriter stays true.
        /// </summary>
        private void SetupReportWriter()
        {
            try
            {
                _reportWriter.Setup(c => c.UseBackendFactory(_currentFactory));
                _bRepNotifSent = false;
            }
            catch (ReportingSchemaDoesNotMatchException)
            {
                if (!_bRepNotifSent)
                {
                    NotificationsHelper.SendNotificationReportsNotWorking(_administratorEmail);
                    _bRepNotifSent = true;
                }

                throw;
            }
        }
    }
}
