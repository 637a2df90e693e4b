/*
 * Reads processed email records from the reporting store and turns each into a ReportEntry with
 * sender, recipients, server name and threats. After the entries are transferred, it deletes the
 * rows behind them. Setup must run first, and its callback has to pass a factory to
 * UseBackendFactory. The data access layer and its repositories open lazily on the first read and
 * are then reused by the delete methods, so a read must come before any delete. Dispose closes the
 * layer, and the next read opens a fresh one.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using MEC.Configuration.Base;
using User = ZalriNia.Reporting.Model.User; // MEC.Configuration.Base has a User too
using ZalriNia.Reporting.Model;
using ZalriNia.Logger;

namespace ZalriNia.Reporting
{
    /// <summary>
    /// Extracts data from the blocklogger backend for report creation 
    /// </summary>
    public class ReportReader : IReportReader, IReportReaderConfiguration
    {
        #region Members

        private static ILoggerEx _log = LogManager.GetLogger("ReportReader");
        private static object _lock = new object();

        /// <summary>
        /// Set only through UseBackendFactory, which disposes the factory it replaces.
        /// </summary>
        private IReportingDataAccessLayerFactory _factory;
        /// <summary>
        /// Opened on the first read and kept until Dispose; while it is non-null,
        /// InitializeRepositories reuses it and every repository created from it.
        /// </summary>
        private IReportingDataAccessLayer dal = null;
        private IRepository<BlockReason> blockReasonRepository;
        private IRepository<EmailUser> emailUsersRepository;
        private IRepository<MalwareEmail> malwareEmailRepository;
        private IRepository<ProcessedEmail> processedEmailRepository;
        private IRepository<Servers> serversRepository;
        private IRepository<SpamEmail> spamEmailRepository;
        private IRepository<User> userRepository;

        /// <summary>
        /// Server rows keyed by Id, loaded once per opened layer so each record's server name is a
        /// dictionary lookup, not a query.
        /// </summary>
        private IDictionary<int, Servers> serversDictionary;

        #endregion

        #region Properties

        public IReportingDataAccessLayerFactory Factory
        {
            get
            {
                return _factory;
            }
        }

        #endregion

        #region Interface Methods

        /// <summary>
        /// The callback receives this reader as its configuration interface; if it never supplies a
        /// factory, the error is logged and InvalidOperationException is thrown.
        /// </summary>
        public void Setup(Action<IReportReaderConfiguration> config)
        {
            config(this);
            if (Factory == null)
            {
                _log.Error("Factory == null - Factory not setup properly!!");
                throw new InvalidOperationException("Factory not setup properly");
            }

        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Opens a layer only when none is open, so the stateless flag counts only on the first
        /// call after construction or Dispose; later calls with another value keep the existing
        /// layer.
        /// </summary>
        private void InitializeRepositories(bool stateless = false)
        {
            if (dal==null)
            {
                dal = Factory.Open(stateless);

                // init repositories
                blockReasonRepository = dal.GetRepositoryFor<BlockReason>();
                emailUsersRepository = dal.GetRepositoryFor<EmailUser>();
                malwareEmailRepository = dal.GetRepositoryFor<MalwareEmail>();
                processedEmailRepository = dal.GetRepositoryFor<ProcessedEmail>();
                serversRepository = dal.GetRepositoryFor<Servers>();
                spamEmailRepository = dal.GetRepositoryFor<SpamEmail>();
                userRepository = dal.GetRepositoryFor<User>();

                // Enumerates all server rows once; a server added later gets no name until the
                // layer is reopened.
                serversDictionary = serversRepository.ToDictionary(x => x.Id);
            }
        }
        #endregion

        #region ZalriNiaNewRecords Methods

        /// <summary>
        /// Extracts the first X records from processedEmails table
        /// </summary>
        /// <param name="count">The maximum number of records to extract.</param>
        /// <returns>List of report entries. List can not be null</returns>
        public List<ReportEntryWrapper> GetFirstReportEntries(int count, bool stateless = true)
        {
            _log.Info("ReportReader::GetFirstReportEntries() >>");
            // Each record then costs its own queries: one for its email users, one per user, one
            // for malware rows, one for spam rows, and one block reason lookup per threat.
            InitializeRepositories(stateless);

            var resultList = new List<ReportEntryWrapper>(count);
            // Count is only a maximum; with count 0 the loop never runs and an empty list is
            // returned.
            var processedEmails = processedEmailRepository.Take(count).ToList();

            _log.Info("Records retrieved: {0}", processedEmails.Count());
            foreach (var processedEmail in processedEmails)
            {
                var reportEntry = new ReportEntry();
                // The stored Id is a string; Guid.Parse throws FormatException for a non-GUID
                // value, which ends the whole call.
                reportEntry.Id = Guid.Parse(processedEmail.Id);
                reportEntry.MessageId = processedEmail.MessageId;
                // C# enum casts do not check range, so an unmatched number still becomes a
                // MessageDirection value.
                reportEntry.Direction = (MessageDirection)processedEmail.Direction;
                reportEntry.Size = processedEmail.Size;
                reportEntry.Subject = processedEmail.Subject;

                // Without a stored date, ScanDateTime keeps its default value.
                if (processedEmail.DateTime.HasValue)
                    reportEntry.ScanDateTime = processedEmail.DateTime.Value;

                // An unknown server id gives a null ServerName, not an error; e.g. ServerId 7 with
                // only servers 1 and 2 loaded.
                if (serversDictionary.ContainsKey(processedEmail.ServerId))
                    reportEntry.ServerName = serversDictionary[processedEmail.ServerId].ServerName;
                else
                    reportEntry.ServerName = null;

                var emailUsers = emailUsersRepository
                    .Where(emailUser => emailUser.Id.EmailId == processedEmail.Id).ToList();

                var reportEntryWrapper = new ReportEntryWrapper(reportEntry, processedEmail);

                foreach (var emailUser in emailUsers)
                {
                    var user = userRepository.Where(x => x.Id == emailUser.Id.UserId).FirstOrDefault();

                    // Both adds the user as a recipient and also as sender. Sender is overwritten
                    // by each later Sender or Both row, so the last one read wins. Any other type
                    // adds nothing to the entry, yet the row is still kept for deletion below.
                    switch (emailUser.Type)
                    {
                        case EmailUserType.Both:
                            reportEntry.Recipients.Add(new ReportingEmailAddress(user.EmailAddress, user.IsLocal));
                            reportEntry.Sender = new ReportingEmailAddress(user.EmailAddress, user.IsLocal);
                            break;
                        case EmailUserType.Recipient:
                            reportEntry.Recipients.Add(new ReportingEmailAddress(user.EmailAddress, user.IsLocal));
                            break;
                        case EmailUserType.Sender:
                            reportEntry.Sender = new ReportingEmailAddress(user.EmailAddress, user.IsLocal);
                            break;
                    }

                    reportEntryWrapper.EmailUsers.Add(emailUser);
                }

                // Each malware row becomes one threat; First throws InvalidOperationException if
                // its block reason id matches no row.
                var malwareEmails = malwareEmailRepository
                    .Where(malwareEmail => malwareEmail.Id.EmailId == processedEmail.Id);
                foreach (MalwareEmail malwareEmail in malwareEmails)
                {
                    var malwareWrapper = new MalwareThreatInfo();
                    // The numeric plugin id is cast unchecked to the reporting enum.
                    malwareWrapper.PluginId = (ReportingMalwarePluginId)malwareEmail.Id.PluginId;
                    malwareWrapper.IsTopThreat = malwareEmail.IsTopThreat;

                    var reason = blockReasonRepository
                        .Where(x => x.Id == malwareEmail.BlockReasonId)
                        .First();
                    malwareWrapper.BlockReason = reason.Value;

                    reportEntry.Threats.Add(malwareWrapper);

                    reportEntryWrapper.MalwareEmails.Add(malwareEmail);
                }

                // Same steps as the malware rows, minus the top-threat flag.
                var spamEmails = spamEmailRepository
                    .Where(spamEmail => spamEmail.Id.EmailId == processedEmail.Id);
                foreach (SpamEmail spamEmail in spamEmails)
                {
                    var spamWrapper = new SpamThreatInfo();
                    spamWrapper.PluginId = (ReportingAntispamPluginId)spamEmail.Id.PluginId;

                    var reason = blockReasonRepository
                        .Where(x => x.Id == spamEmail.BlockReasonId)
                        .First();
                    spamWrapper.BlockReason = reason.Value;

                    reportEntry.Threats.Add(spamWrapper);

                    reportEntryWrapper.SpamEmails.Add(spamEmail);
                }

                resultList.Add(reportEntryWrapper);
            }
            _log.Info("ReportReader::GetFirstReportEntries() << ");
            return resultList;
        }

        /// <summary>
        /// Deletes the data related to the transferred report entry to the central location
        /// </summary>
        /// <param name="entryWrapper">The wrapper containing the data that should be deleted.</param>
        public void DeleteTransferredReportEntry(ReportEntryWrapper entryWrapper)
        {
            // Uses the entities kept in the wrapper, with no new query, and removes the child rows
            // before the processed email row they refer to.
            foreach (var emailUser in entryWrapper.EmailUsers)
            {
                emailUsersRepository.Delete(emailUser);
            }

            foreach (var malwareEmail in entryWrapper.MalwareEmails)
            {
                malwareEmailRepository.Delete(malwareEmail);
            }

            foreach (var spamEmail in entryWrapper.SpamEmails)
            {
                spamEmailRepository.Delete(spamEmail);
            }

            processedEmailRepository.Delete(entryWrapper.ProcessedEmail);
        }

        /// <summary>
        /// Deletes the data related to the transferred report entries to the central location
        /// </summary>
        /// <param name="entries">The report entries.</param>
        public void DeleteTransferredReportEntries(IEnumerable<ReportEntryWrapper> entries)
        {
            foreach (var entry in entries)
                DeleteTransferredReportEntry(entry);            
            
            // One Commit for the whole batch, after every entry's deletes; its effect depends on
            // the layer the factory opened.
            dal.Commit();
        }

        #endregion

        public void Dispose()
        {
            // Clearing dal lets a later read open a new layer and reload the repositories and
            // servers.
            if(dal != null)
            {
                dal.Dispose();
                dal = null;
            }
        }

        #region IReportReaderConfiguration

        /// <summary>
        /// Disposes any earlier factory before keeping the new one, so this reader takes ownership
        /// of the factory it is given.
        /// </summary>
        public void UseBackendFactory(IReportingDataAccessLayerFactory factory)
        {
            if (_factory != null)
                _factory.Dispose();

            _factory = factory;
        }

        #endregion
    }
}
