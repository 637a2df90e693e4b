/*
 * Writes email-scan report entries (sender, recipients, server, email record and spam or malware
 * threats) through a data access layer obtained from a pluggable backend factory. Setup runs a
 * configuration callback that must install that factory, then initializes the backend, and only
 * after that can either Write overload be used. The single-entry overload commits each entry on
 * its own, while the bulk overload stages every entry in one unit of work and commits once,
 * falling back to per-entry writes if anything fails. Backend exceptions from Firebird, SQL Server
 * or NHibernate are translated into ReportingBackendDuplicateInsertion, which triggers retries, or
 * ReportingBackendFailedInsertion.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;
using ZalriNia.Logger;
using ZalriNia.Reporting.Backend;
using ZalriNia.Reporting.Model;
using MEC.Configuration.Base;
using User = ZalriNia.Reporting.Model.User; // MEC.Configuration.Base has a User too
using NHibernate.Exceptions;

namespace ZalriNia.Reporting
{
    /// <summary>
    /// Acts as both the writer and its own configuration object, so Setup hands itself to the
    /// configuration callback.
    /// </summary>
    public class ReportWriter : IReportWriter, IReportWriterConfiguration
    {
        private static ILoggerEx _log = LogManager.GetLogger("ReportWriter");
        private static Object _lock = new Object();
        /// <summary>
        /// The factory this writer owns; replacing it through UseBackendFactory disposes the
        /// previous one.
        /// </summary>
        private IReportingDataAccessLayerFactory _factory;

        #region IReportWriter Members

        /// <summary>
        /// The callback must call UseBackendFactory, otherwise Factory is still null and Setup
        /// throws before InitializeBackend is reached.
        /// </summary>
        public void Setup(Action<IReportWriterConfiguration> config)
        {
            config(this);

            if (Factory == null)
            {
                _log.Error("Factory == null - Factory not setup properly!!");
                throw new InvalidOperationException("Factory not setup properly");
            }

            Factory.InitializeBackend();
        }

        /// <summary>
        /// Makes up to three attempts, each on a fresh data access layer that commits inside
        /// WriteEntry; only duplicate errors are retried (count 1 fails, sleep, count 2 fails,
        /// sleep, count 3 fails, then the loop ends and the method returns without throwing), while
        /// any other exception propagates to the caller at once.
        /// </summary>
        public void Write(ReportEntry entry)
        {
            bool done;
            var count = 0;

            do
            {
                try
                {
                    count++;
                    using (var dal = Factory.Open())
                    {
                        WriteEntry(entry, dal, true);
                    }
                    done = true;
                }
                catch (ReportingBackendDuplicateInsertion)
                {
                    _log.Warn("Duplicate Insertion...[{0}]...retrying....", count);
                    done = false;
                    System.Threading.Thread.Sleep(100);
                }
            } while (done == false && count < 3);
        }

        /// <summary>
        /// Bulk path: every entry is staged on one data access layer and committed together; any
        /// exception at all switches to single-entry mode on a new layer.
        /// </summary>
        public void Write(IEnumerable<ReportEntry> entries)
        {
            _log.Info("Beginning bulk writing...");

            var error = false;

            using (var dal = Factory.Open())
            {
                try
                {
                    // If entries is a lazily evaluated sequence, it is evaluated again in
                    // single-entry mode below, so it must yield the same items both times.
                    foreach (var e in entries)
                    {
                        var entry = e;
                        WriteEntry(entry, dal);
                    }

                    Commit(dal);
                }
                catch (Exception)
                {
                    error = true;
                    _log.Warn("Batch insertion error.");
                }
            }

            // batch insert errored - try single.
            if (error)
            {
                _log.Warn("Writing in single entry mode...");
                using (var dal = Factory.Open())
                {
                    // Each entry gets up to three attempts, with a 10 ms pause after a duplicate;
                    // any other error is logged and that entry is skipped so the rest still get
                    // written, and no error leaves this method.
                    foreach (var e in entries)
                    {
                        var entry = e;
                        var success = false;
                        var count = 0;

                        do
                        {
                            try
                            {
                                count++;
                                WriteEntry(entry, dal, true);
                                success = true;
                            }
                            catch (ReportingBackendDuplicateInsertion)
                            {
                                _log.Warn("Duplicate Insertion...[{0}]...retrying....", count);
                                success = false;
                                System.Threading.Thread.Sleep(10);
                            }
                            catch (Exception ex)
                            {
                                _log.Warn("Error: " + ex.Message);
                                break;
                            }
                        } while (success == false && count < 3);
                    }
                }
                _log.Warn("Single entry mode complete.");
            }

            _log.Info("Bulk writing complete.");
        }

        /// <summary>
        /// Commits the pending work and maps backend failures onto the two reporting exception
        /// types, so that callers only need to catch ReportingBackendDuplicateInsertion to decide
        /// whether to retry.
        /// </summary>
        private static void Commit(IReportingDataAccessLayer dal)
        {
            try
            {
                dal.Commit();
            }
            catch (ReportingBackendDuplicateInsertion)
            {
                throw;
            }
            catch (NHibernate.NonUniqueObjectException dEx)
            {
                throw new ReportingBackendDuplicateInsertion("Duplicate non unique", dEx);
            }
            catch (GenericADOException e)
            {
                // Firebird errors are classified by ErrorCode; any code other than the duplicate
                // one becomes a failed insertion.
                if (e.InnerException is FbException)
                {
                    var ex = e.InnerException as FbException;

                    // duplicate
                    if (ex.ErrorCode == 335544665)
                        throw new ReportingBackendDuplicateInsertion("Duplicate", e);

                    throw new ReportingBackendFailedInsertion("Error while inserting reporting data.", e);
                }

                // SQL Server errors are classified by Number in the same way.
                if (e.InnerException is SqlException)
                {
                    var ex = e.InnerException as SqlException;
                    // duplicate

                    if (ex.Number == 2627)
                        throw new ReportingBackendDuplicateInsertion("Duplicate", e);

                    throw new ReportingBackendFailedInsertion("Error while inserting reporting data.", e);
                }

                throw new ReportingBackendFailedInsertion("Error while inserting reporting data.", e);
            }
            catch (Exception ex)
            {
                // Anything not caught above is logged and wrapped, so the caller never sees a raw
                // provider exception from the commit.
                _log.Error("Error while inserting reporting data. Error Message: {0}", ex.Message);
                throw new ReportingBackendFailedInsertion("Error while inserting reporting data.", ex);
            }
        }

        /// <summary>
        /// Normalizes the entry in place, which changes the caller's object, then resolves or
        /// inserts the sender, server, recipients, email, user links and threats; pending work is
        /// committed only when commit is true, although new servers and new recipient users are
        /// committed straight away.
        /// </summary>
        private static void WriteEntry(ReportEntry entry, IReportingDataAccessLayer dal, bool commit = false)
        {
            _log.Info("WriteEntry >>");


            // clean up!!
            entry.Sender.Address = entry.Sender.Address == null ? String.Empty : entry.Sender.Address.Trim().ToLowerInvariant();
            entry.ServerName = entry.ServerName.ToLowerInvariant();

            var recips = new List<ReportingEmailAddress>();
            foreach (ReportingEmailAddress e in entry.Recipients)
            {
                var s = e.Address.Trim();

                // Recipients whose address is blank after trimming are dropped.
                if (string.IsNullOrWhiteSpace(s))
                {
                    continue;
                }

                recips.Add(new ReportingEmailAddress(s.ToLowerInvariant(), e.IsLocal));
            }

            // distinct the recip list
            var reportingEmailAddresses = recips.Distinct().ToList();

            var userType = EmailUserType.Sender;
            // When the sender also appears among the recipients, it is linked once as Both instead
            // of being linked separately as Sender and as Recipient.
            if (reportingEmailAddresses.Contains(entry.Sender))
            {
                userType = EmailUserType.Both;
                reportingEmailAddresses.Remove(entry.Sender);
            }

            ProcessedEmail email = null;
            var ids = new List<int>();

            var userRepo = dal.GetRepositoryFor<User>();

            try
            {
                // FirstOrDefault on an int id returns 0 when no row matches, which is why 0 means
                // the user is unknown.
                var senderId = (from x in userRepo where x.EmailAddress.Equals(entry.Sender.Address) && x.IsLocal == entry.Sender.IsLocal select x.Id).FirstOrDefault();

                if (senderId == 0) // sender
                {
                    // create sender
                    var u = userRepo.Insert(new User { EmailAddress = entry.Sender.Address, IsLocal = entry.Sender.IsLocal });
                    // The id is taken from the entity returned by Insert, and the new sender is
                    // not committed here.
                    senderId = u.Id;
                }


                // Servers
                IRepository<Servers> serverRepo = dal.GetRepositoryFor<Servers>();


                // Server names were lowercased above, so this lookup matches stored names written
                // in lowercase.
                Servers existingServer = (from x in serverRepo where x.ServerName.Equals(entry.ServerName) select x).FirstOrDefault();

                var serverId = -1;


                // A new server's id is derived from GetHashCode32 of its lowercased name, and the
                // row is committed immediately, even in bulk mode where commit is false.
                if (existingServer == null)
                {
                    // new server
                    serverId = entry.ServerName.GetHashCode32();
                    serverRepo.Insert(new Servers { Id = serverId, ServerName = entry.ServerName });
                    dal.Commit();
                }
                else serverId = existingServer.Id;


                // Resolves each recipient to a user id, inserting and committing unknown users one
                // by one, and collects the ids for the recipient links below.
                Action<ReportingEmailAddress> proc =
                    emailAddress =>
                        {
                            int userId = (from x in userRepo
                                          where x.EmailAddress.Equals(emailAddress.Address) && x.IsLocal == emailAddress.IsLocal
                                          select x.Id).FirstOrDefault();

                            if (userId == 0)
                            {
                                userId = userRepo.Insert(new User { EmailAddress = emailAddress.Address, IsLocal = emailAddress.IsLocal }).Id;
                                dal.Commit();
                            }

                            ids.Add(userId);
                        };

                foreach (var e in reportingEmailAddresses)
                {
                    var emailAddress = e;
                    proc(emailAddress);
                }



                // email
                var emailRepo = dal.GetRepositoryFor<ProcessedEmail>();
                var emailUserRepo = dal.GetRepositoryFor<EmailUser>();

                // The email id is the entry Guid in "B" format (braces around the hyphenated
                // digits); this string yields null when no email row matches.
                var emailDb = (from x in emailRepo where x.Id.Equals(entry.Id.ToString("B")) select x.Id).FirstOrDefault();

                // The email row and its sender link are created only the first time this id is
                // seen.
                if (emailDb == null)
                {
                    email = new ProcessedEmail
                                {
                                    Id = entry.Id.ToString("B"),
                                    DateTime = entry.ScanDateTime,
                                    Direction = entry.Direction.AsInt32(),
                                    MessageId = entry.MessageId,
                                    Size = entry.Size,
                                    Subject = entry.Subject,
                                    ServerId = serverId
                                };

                    emailRepo.Insert(email);

                    // add the email user
                    emailUserRepo.Insert(new EmailUser { Id = { EmailId = email.Id, UserId = senderId }, Type = userType });
                }

                // email-user's
                foreach (var userId in ids)
                    emailUserRepo.Insert(new EmailUser { Id = { EmailId = entry.Id.ToString("B"), UserId = userId }, Type = EmailUserType.Recipient });




                // threats
                var threatRepo = dal.GetRepositoryFor<BlockReason>();
                var spamRepo = dal.GetRepositoryFor<SpamEmail>();
                var malRepo = dal.GetRepositoryFor<MalwareEmail>();

                // threats
                foreach (IThreatInfo item in entry.Threats)
                {
                    item.BlockReason = item.BlockReason.Trim().ToLowerInvariant();


                    var blockReasonId = (from x in threatRepo where x.Value.ToLowerInvariant().Equals(item.BlockReason) select x.Id).FirstOrDefault();

                    // As with users, an id of 0 means no match, so a new BlockReason is inserted;
                    // it is not committed here.
                    if (blockReasonId == 0)
                    {
                        // block reason not found; insert new one
                        blockReasonId = threatRepo.Insert(new BlockReason { Value = item.BlockReason }).Id;
                    }


                    // A spam row is inserted only if no row with the same email, plugin and block
                    // reason already exists.
                    if (item is SpamThreatInfo)
                    {
                        var spammail = (from x in spamRepo
                                        where x.Id.EmailId.Equals(entry.Id.ToString("B"))
                                              && x.Id.PluginId == item.NativePluginId
                                              && x.BlockReasonId == blockReasonId
                                        select x)
                            .FirstOrDefault();
                        if (spammail == null)
                        {
                            spamRepo.Insert(new SpamEmail { Id = new SpamEmailId { EmailId = entry.Id.ToString("B"), PluginId = item.NativePluginId }, BlockReasonId = blockReasonId });
                        }
                    }
                    else if (item is MalwareThreatInfo)
                    {
                        // Malware rows are matched additionally on IsTopThreat before a new row is
                        // inserted.
                        var malmail = (from x in malRepo
                                       where x.Id.EmailId.Equals(entry.Id.ToString("B"))
                                             && x.Id.PluginId == item.NativePluginId
                                             && x.BlockReasonId == blockReasonId
                                             && x.IsTopThreat == item.IsTopThreat
                                       select x)
                            .FirstOrDefault();

                        if (malmail == null)
                        {
                            malRepo.Insert(new MalwareEmail { Id = new MalwareEmailId { EmailId = entry.Id.ToString("B"), PluginId = item.NativePluginId }, BlockReasonId = blockReasonId, IsTopThreat = item.IsTopThreat });
                        }
                    }
                }

                // In bulk mode the flag is false, so the staged rows wait for the single Commit
                // call in Write.
                if (commit)
                    Commit(dal);
            }
            catch (ReportingBackendDuplicateInsertion)
            {
                throw;
            }
            catch (NHibernate.NonUniqueObjectException dEx)
            {
                throw new ReportingBackendDuplicateInsertion("Duplicate non unique", dEx);
            }
            catch (GenericADOException e)
            {
                if (e.InnerException is FbException)
                {
                    var ex = e.InnerException as FbException;

                    // duplicate
                    if (ex.ErrorCode == 335544665)
                        throw new ReportingBackendDuplicateInsertion("Duplicate", e);

                    throw new ReportingBackendFailedInsertion("Error while inserting reporting data.", e);
                }

                if (e.InnerException is SqlException)
                {
                    var ex = e.InnerException as SqlException;
                    // duplicate

                    if (ex.Number == 2627)
                        throw new ReportingBackendDuplicateInsertion("Duplicate", e);

                    throw new ReportingBackendFailedInsertion("Error while inserting reporting data.", e);
                }

                throw new ReportingBackendFailedInsertion("Error while inserting reporting data.", e);
            }
            catch (Exception ex)
            {
                _log.Error("Error while inserting reporting data: {0}", ex);
                throw new ReportingBackendFailedInsertion("Error while inserting reporting data.", ex);
            }

            // Reached only when every step succeeded, since each catch above rethrows.
            _log.Info("WriteEntry <<");
        }

        /// <summary>
        /// Stays null until UseBackendFactory is called.
        /// </summary>
        public IReportingDataAccessLayerFactory Factory
        {
            get { return _factory; }
        }

        /// <summary>
        /// Disposes any previously installed factory before replacing it, so a factory passed in
        /// here is owned by this writer from then on.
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
