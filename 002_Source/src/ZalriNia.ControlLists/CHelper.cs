/*
 * Static helpers used by the handlers. Settings and folders come from a remoting helper that is
 * created on first use and then reused. Each module's last-change time is kept in the
 * ModuleVersion table of Transfers.sdf, and every timestamp call opens and closes its own
 * connection. A caller's command can be run against the antispam Jet database. Access control
 * users are loaded and saved as XML. Certificate files in the tickets folder are tracked, with
 * those already sent listed one per line in Synched.txt.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;

using MEC.Configuration.Base;

using NHibernate.JetDriver;

using ZalriNia.Logger;

namespace ZalriNia.ControlLists
{
    /// <summary>
    /// What the handlers and the multi-node service share: the product's settings and folders (from the settings
    /// service), the modules' timestamps (in the transfers database), the antispam configuration database, the
    /// access control users and the ticket certificate files.
    /// </summary>
    public static class CHelper
    {
        private static readonly ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.CHelper");
        /// <summary>
        /// Holds the proxy once RemotingHelper has created it; every later access reuses it.
        /// </summary>
        private static IRemotingHelper _remotingHelper;

        /// <summary>Waits for a data-access layer's named mutex; one that its holder abandoned (ended holding it) is held now.</summary>
        public static bool WaitForMutex(Mutex mutex, int millisecondsTimeout)
        {
            // WaitOne returns false when the timeout passes; exceptions other than an abandoned
            // mutex reach the caller.
            try { return mutex.WaitOne(millisecondsTimeout); }
            catch (AbandonedMutexException) { return true; }
        }

        /// <summary>
        /// This file sits in the GetControlListsPath folder and is opened by OpenTransfersDB.
        /// </summary>
        public const string MultiNodeDBName = "Transfers.sdf";
        private const string UserManagementFileName = "UserManagement.xml";
        /// <summary>
        /// A plain text file in the tickets folder that lists one certificate ID per line.
        /// </summary>
        private const string SynchedCertificatesFileName = "Synched.txt";

        public static IRemotingHelper RemotingHelper
        {
            get
            {
                // The first access creates the proxy through MEC.RemotingActivator, and the same
                // object is returned afterwards.
                if (_remotingHelper == null)
                    _remotingHelper = (IRemotingHelper)new MEC.RemotingActivator().GetObject(typeof(IRemotingHelper));
                return _remotingHelper;
            }
        }

        #region Settings and folders

        public static bool IsMultiNodeSetup()
        {
            // Every status other than Off counts as a multi-node setup.
            return RemotingHelper.GetCentralizationSettings().MultiNodeSetup.Status != MultiNodeStatus.Off;
        }

        public static bool IsSMTPMode()
        {
            return RemotingHelper.GetInstallTypeEnum() == InstallType.SMTP;
        }

        /// <summary>Whether this node takes the module from the master (the configuration sync settings).</summary>
        public static bool IsLocalModuleEnabled(Module module)
        {
            // The settings are fetched again on each call, so a changed setting applies to the
            // next call.
            ConfigurationSyncObj sync = RemotingHelper.GetCentralizationSettings().ConfigurationSync;
            // Several modules share one flag; for example, all five keyword filtering modules
            // follow IsKeywordFilteringEnabled.
            switch (module)
            {
                case Module.GlobalWhitelist: return sync.IsGlobalWLEnabled;
                case Module.GlobalBlacklist: return sync.IsGlobalBLEnabled;
                case Module.AutoWhitelist: return sync.IsAutoWhitelistEnabled;
                case Module.PersonalWhitelist:
                case Module.PersonalBlacklist: return sync.IsPersonalWLBLEnabled;
                case Module.KeywordFiltering:
                case Module.KeywordFilteringAttachment:
                case Module.KeywordFilteringBody:
                case Module.KeywordFilteringSubject:
                case Module.KeywordFilteringUser: return sync.IsKeywordFilteringEnabled;
                case Module.AttachmentFiltering:
                case Module.AttachmentFilteringAttachment:
                case Module.AttachmentFilteringUser: return sync.IsAttachmentFilteringEnabled;
                case Module.DecompressionEngine:
                case Module.DecompressionEngineExclusion: return sync.IsDecompressionEnabled;
                case Module.AdvancedFiltering:
                case Module.AdvancedFilteringUser: return sync.IsAdvancedFilteringEnabled;
                case Module.TemplateManager: return sync.IsTemplatesEnabled;
                case Module.GeneralSettings:
                case Module.Autoupdate:
                case Module.PluginGroup:
                case Module.Antispam: return sync.IsGeneralSettingsEnabled;
                case Module.LocalDomain: return sync.IsLocalDomainsEnabled;
                case Module.PerimeterSmtpServer: return sync.IsPerimeterSmtpServersEnabled;
                case Module.AccessControl: return sync.IsAccessControlEnabled;
                case Module.VirusScan:
                case Module.VirusScanList:
                case Module.VirusScanListPriority: return sync.IsAvConfigurationEnabled;
                case Module.HtmlSanitizer:
                case Module.Trojan:
                case Module.EmailExploit:
                case Module.EmailExploitList:
                case Module.IPReputation_LocalWhitelist:
                case Module.IPReputation_LocalBlacklist: return sync.IsAdvancedEmailSecuritySettingsEnabled;
                // Any module not listed here is treated as disabled.
                default: return false;
            }
        }

        /// <summary>The folder of ControlLists.sdf and of the transfers database.</summary>
        public static string GetControlListsPath()
        {
            return Path.Combine(RemotingHelper.MEProductFolder, "Data");
        }

        public static string GetAttendantPath()
        {
            // Regex.Replace changes every case-insensitive match of "antispam", so a data path of
            // C:\Prod\AntiSpam\Data becomes C:\Prod\attendant\Data.
            return Regex.Replace(RemotingHelper.GetAntispamDataPath(), "antispam", "attendant", RegexOptions.IgnoreCase);
        }

        public static string GetTicketsPath()
        {
            return Path.Combine(GetAttendantPath(), "tickets");
        }

        /// <summary>An empty log file setting means the module's own log file in the product's log folder.</summary>
        public static string VerifyFilePath(string path, string module)
        {
            if (string.IsNullOrWhiteSpace(path))
                return Path.Combine(RemotingHelper.GetProductFolder(), "logs", module + ".log");
            return path.Trim();
        }

        /// <summary>No folder is kept as an empty string.</summary>
        public static string VerifyFolderPath(string path)
        {
            return string.IsNullOrWhiteSpace(path) ? string.Empty : path.Trim();
        }

        /// <summary>The product runs as an SMTP server here, beside no Exchange server.</summary>
        public static ExchangeInfoObj GetExchangeInfo()
        {
            // A default-constructed object is returned and no server is queried.
            return new ExchangeInfoObj();
        }

        #endregion

        #region Module timestamps

        /// <summary>
        /// The caller owns the open connection and must dispose it. Max Database Size is given in
        /// MB and Default Lock Timeout in milliseconds.
        /// </summary>
        private static SqlCeConnection OpenTransfersDB()
        {
            string dbPath = Path.Combine(GetControlListsPath(), MultiNodeDBName);
            var conn = new SqlCeConnection(String.Format("Data Source={0}; SSCE:Max Database Size=2048;SSCE:Default Lock Timeout=10000", dbPath));
            conn.Open();
            return conn;
        }

        /// <summary>The time of the module's last change this node holds; SqlDateTime.MinValue if none.</summary>
        public static DateTime GetCurrentTimeStamp(Module module)
        {
            using (SqlCeConnection conn = OpenTransfersDB())
            using (var cmd = new SqlCeCommand("SELECT [LastUpdate] FROM [ModuleVersion] WHERE [SourceModule] = ?", conn))
            {
                // The ? markers are positional, so parameters bind in the order they are added.
                cmd.Parameters.Add(new SqlCeParameter("module", (int)module));
                object value = cmd.ExecuteScalar();
                // ExecuteScalar gives null when the module has no row and DBNull when the column
                // is empty. Both map to the smallest SQL datetime, so any real timestamp compares
                // greater.
                return value == null || value == DBNull.Value ? SqlDateTime.MinValue.Value : Convert.ToDateTime(value);
            }
        }

        public static bool UpdateLocalTimestamp(Module module, DateTime timeStamp)
        {
            try
            {
                using (SqlCeConnection conn = OpenTransfersDB())
                using (var cmd = new SqlCeCommand("UPDATE [ModuleVersion] SET [LastUpdate] = ? WHERE [SourceModule] = ?", conn))
                {
                    // The order of the Add calls matches the ? order in the UPDATE: LastUpdate
                    // first, then SourceModule.
                    cmd.Parameters.Add(new SqlCeParameter("lastupdate", timeStamp));
                    cmd.Parameters.Add(new SqlCeParameter("module", (int)module));
                    // Zero updated rows means the module has no row yet, so an insert follows.
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        // The INSERT reuses the same two parameters, so its column list keeps the
                        // same order as the UPDATE.
                        cmd.CommandText = "INSERT INTO [ModuleVersion] ([LastUpdate], [SourceModule]) VALUES (?, ?)";
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                _log.Error("Failed to update the timestamp of module {0}. Error Message: {1}", module, ex.Message);
                _log.Error("Full Details: {0}", ex);
                // Any failure, including one opening the database, is logged and reported as false
                // rather than thrown.
                return false;
            }
        }

        /// <summary>The module's local timestamp against the given one.</summary>
        public static TimeStampState GetTimeStampState(Module module, DateTime timeStamp)
        {
            // A module that was never recorded reads as the minimum value and so returns Smaller
            // against any real timestamp; Same needs an exact match down to the tick.
            DateTime local = GetCurrentTimeStamp(module);
            if (local < timeStamp)
                return TimeStampState.Smaller;
            return local > timeStamp ? TimeStampState.Greater : TimeStampState.Same;
        }

        #endregion

        #region Antispam configuration database

        /// <summary>The antispam configuration database (config.mdb in the product's folder).</summary>
        public static class AntispamConfigAccessLayer
        {
            /// <summary>
            /// Each call opens a new connection, and the connection and command are disposed once
            /// the handler returns, so the handler must not keep either.
            /// </summary>
            public static void HandleAntiSpamDbCommand(Action<DbCommand> handler)
            {
                string dbPath = Path.Combine(RemotingHelper.MEProductFolder, "config.mdb");
                using (var conn = new JetDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + dbPath))
                {
                    conn.Open();
                    using (DbCommand command = conn.CreateCommand())
                        handler(command);
                }
            }
        }

        #endregion

        #region Access control users

        private static string GetUserManagementPath()
        {
            return Path.Combine(GetAttendantPath(), UserManagementFileName);
        }

        public static UserManagement GetUserManagementObject()
        {
            string path = GetUserManagementPath();
            // A missing file yields an empty object; a malformed file lets the deserializer's
            // exception through.
            if (!File.Exists(path))
                return new UserManagement();
            using (var reader = new StreamReader(path))
                return (UserManagement)new XmlSerializer(typeof(UserManagement)).Deserialize(reader);
        }

        public static void SaveUserManagementObject(UserManagement um)
        {
            string path = GetUserManagementPath();
            // The attendant folder is created when missing, and StreamWriter replaces any existing
            // file.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var writer = new StreamWriter(path))
                new XmlSerializer(typeof(UserManagement)).Serialize(writer, um);
        }

        #endregion

        #region Files: templates and ticket certificates

        public static bool SaveBinaryFile(string path, Stream data)
        {
            try
            {
                // The data is copied from the stream's current position, and the stream itself is
                // not disposed here.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream file = File.Create(path))
                    data.CopyTo(file);
                return true;
            }
            catch (Exception ex)
            {
                _log.Error("Failed to save file {0}. Error Message: {1}", path, ex.Message);
                // Any failure, such as a folder that cannot be created, is logged and returned as
                // false.
                return false;
            }
        }

        public static Stream ReadBinaryFile(string path)
        {
            // The whole file is read into memory, so the returned stream does not hold the file
            // open; a missing file throws.
            return new MemoryStream(File.ReadAllBytes(path));
        }

        public static TMCertificateProps GetTicketManagerProperties(string path)
        {
            using (var reader = new StreamReader(path))
                return (TMCertificateProps)new XmlSerializer(typeof(TMCertificateProps)).Deserialize(reader);
        }

        /// <summary>The certificates of the ticket folder (name.bin), by name.</summary>
        public static List<string> GetAllCertificateIDs()
        {
            string path = GetTicketsPath();
            if (!Directory.Exists(path))
                return new List<string>();
            // A missing tickets folder gives an empty list; otherwise, a.bin and b.bin give "a"
            // and "b", sorted with the default string comparer.
            return Directory.GetFiles(path, "*.bin").Select(Path.GetFileNameWithoutExtension).OrderBy(id => id).ToList();
        }

        public static int GetNumberOfAllCertificateIDs()
        {
            return GetAllCertificateIDs().Count;
        }

        /// <summary>The certificates not yet sent to the master (Synched.txt lists those sent).</summary>
        public static List<string> GetUnsynchedCertificateIDs()
        {
            // With the certificates A, B and C present and Synched.txt listing A, the result is B
            // and C.
            return GetAllCertificateIDs().Except(GetSynchedCertificateIDs()).ToList();
        }

        private static string[] GetSynchedCertificateIDs()
        {
            string synchedPath = Path.Combine(GetTicketsPath(), SynchedCertificatesFileName);
            // Each line is read as one ID; a missing file means that nothing has been sent yet.
            return File.Exists(synchedPath) ? File.ReadAllLines(synchedPath) : new string[0];
        }

        public static bool SetSynchedCertificates(List<string> certs)
        {
            try
            {
                Directory.CreateDirectory(GetTicketsPath());
                // Only IDs not already listed are appended, so calling this again with the same
                // IDs adds no duplicate lines; AppendAllLines creates the file when it is missing.
                File.AppendAllLines(Path.Combine(GetTicketsPath(), SynchedCertificatesFileName), certs.Except(GetSynchedCertificateIDs()).ToList());
                return true;
            }
            catch (Exception ex)
            {
                _log.Error("Failed to record the synchronized certificates. Error Message: {0}", ex.Message);
                // A failure here is logged and returned as false, leaving the file as it was
                // before the append started.
                return false;
            }
        }

        #endregion
    }
}
