/*
 * Static helpers read, insert, update and query global blacklist entries through repositories
 * taken from a CDataAccessLayer. They also read and write the on/off switch for blacklist checking
 * with raw SQL on the antispam2 table. The public GetGlobalBlacklist overloads that take a
 * CDALFactory open their own layer, load entries sorted by Email, then filter or page the result
 * in memory. On a read failure they log and return an empty list. Insert and upsert helpers work
 * on a repository the caller already holds, and list results are rebuilt from only Email, Type and
 * Description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using MEC.Configuration.Base;
using MEC;
using MEC.Configuration.Base.ControlLists;
using ZalriNia.Logger;
using System.Data.SqlServerCe;
using System.Diagnostics;

namespace ZalriNia.ControlLists.GBL
{
    public static class BlackListHelper
    {
        /// <summary>
        /// Throws ArgumentNullException carrying the given name. Every public helper except
        /// GetGlobalBlacklist(CDataAccessLayer) starts with these checks, so null inputs fail
        /// before any database work.
        /// </summary>
        public static void CheckNullArgument(object argument, string name)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        /// <summary>
        /// The exception reports the name "_dalFactory", not the caller's parameter name
        /// dalFactory.
        /// </summary>
        public static void CheckNullDalFactory(CDALFactory dalFactory)
        {
            CheckNullArgument(dalFactory, "_dalFactory");
        }

        /// <summary>
        /// Inserts a new entity built from the entry's email, type and description rather than the
        /// passed object, so no other value on entry is stored.
        /// </summary>
        public static void InsertGlobalBlacklist(IRepository<GlobalBlacklist> gblTable, GlobalBlacklist entry)
        {
            CheckNullArgument(gblTable, "gblTable");
            CheckNullArgument(entry, "entry");

            try
            {
                // The int Type is cast to EmailType for the constructor. The cast does not check
                // that the value is a defined member.
                EmailType emailType = (EmailType)entry.Type;
                GlobalBlacklist gblEntry = new GlobalBlacklist(entry.Email, emailType, entry.Description);
                gblTable.Insert(gblEntry);
            }
            catch (SqlCeException ex)
            {
                // Only SqlCe native error 25016 is traced and swallowed, so the call returns
                // normally. Any other SqlCe error is rethrown, and exceptions of other types are
                // not caught here.
                if (ex.NativeError == 25016)
                {
                    Trace.TraceError("Exception suppressed: {0}", ex);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the first stored entry whose Email equals entry.Email as given, with no
        /// lower-casing, and whose Type matches, or null. The result is the repository's own
        /// entity, which UpsertGbl then changes in place.
        /// </summary>
        public static GlobalBlacklist GetExistingEntry(IRepository<GlobalBlacklist> globalBlacklist, GlobalBlacklist entry)
        {
            CheckNullArgument(globalBlacklist, "gblTable");
            CheckNullArgument(entry, "entry");

            EmailType type = (EmailType)entry.Type;

            return globalBlacklist.FirstOrDefault(x => x.Email.Equals(entry.Email) && x.Type == (int)type);
        }

        public static List<GlobalBlacklist> GetEntryList(IEnumerable<GlobalBlacklist> entries)
        {
            CheckNullArgument(entries, "entries");

            return
            (
                    from p in entries
                    where !string.IsNullOrWhiteSpace(p.Email)
                    select new GlobalBlacklist(p.Email.ToLowerInvariant(), (EmailType)p.Type, p.Description)
            ).ToList();
        }

        /// <summary>
        /// Returns every stored entry ordered by Email, as new objects. A null layer gives an empty
        /// list rather than an exception. The paged and unpaged factory overloads below call this
        /// one.
        /// </summary>
        public static List<GlobalBlacklist> GetGlobalBlacklist(CDataAccessLayer gblDal)
        {
            List<GlobalBlacklist> gblEntries = new List<GlobalBlacklist>();

            if (gblDal != null)
            {
                var gblEntriesList = gblDal.GetRepositoryFor<GlobalBlacklist>().OrderBy(email => email.Email);
                gblEntries = gblEntriesList.Select
                (
                    email => new GlobalBlacklist
                    (
                            email.Email, (EmailType)email.Type, email.Description
                    )
                ).ToList();
            }

            return gblEntries;
        }

        /// <summary>
        /// The layer is opened before the try, so a failure to open it reaches the caller. A
        /// failure while reading is logged and leaves gblEntries empty.
        /// </summary>
        public static List<GlobalBlacklist> GetGlobalBlacklist(CDALFactory dalFactory, int pageNumber, int pageSize, ILoggerEx logger)
        {
            CheckNullDalFactory(dalFactory);
            CheckNullArgument(logger, "logger");

            List<GlobalBlacklist> gblEntries = new List<GlobalBlacklist>();

            using (CDataAccessLayer dataAccessLayer = dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    if (dataAccessLayer != null)
                    {
                        gblEntries = GetGlobalBlacklist(dataAccessLayer);

                        // Take keeps the first pageNumber * pageSize entries, then Skip drops the
                        // pages before the requested one. Example: pageNumber 3 and pageSize 10
                        // take 30 and skip 20, leaving entries 21 to 30. With only 25 entries this
                        // leaves 21 to 25, and a page past the end gives an empty list.
                        gblEntries = gblEntries.Take(pageNumber * pageSize).ToList();
                        gblEntries = gblEntries.Skip((pageNumber - 1) * pageSize).ToList();
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(string.Format("Failed to search for emails. Error Message:{0} ", ex.Message));
                    logger.Error(string.Format("Full Details: {0}", ex));
                }
            }

            return gblEntries;
        }


        /// <summary>
        /// Same as the paged overload without the Take/Skip step, returning every entry.
        /// </summary>
        public static List<GlobalBlacklist> GetGlobalBlacklist(CDALFactory dalFactory, ILoggerEx logger)
        {
            CheckNullDalFactory(dalFactory);
            CheckNullArgument(logger, "logger");

            List<GlobalBlacklist> gblEntries = new List<GlobalBlacklist>();

            using (CDataAccessLayer dataAccessLayer = dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    if (dataAccessLayer != null)
                    {
                        gblEntries = GetGlobalBlacklist(dataAccessLayer);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(string.Format("Failed to search for emails. Error Message: {0}", ex.Message));
                    logger.Error(string.Format("Full Details: {0}", ex));
                }
            }

            return gblEntries;
        }


        /// <summary>
        /// Inserts a new entity when no stored row has the same Email and Type. Otherwise it writes
        /// the entry's email, type and description onto the stored row and calls Update on that
        /// row.
        /// </summary>
        public static void UpsertGbl(IRepository<GlobalBlacklist> gblTable, GlobalBlacklist gblEntry, ILoggerEx logger)
        {
            CheckNullArgument(gblTable, "gblTable");
            CheckNullArgument(gblEntry, "gblEntry");
            CheckNullArgument(logger, "logger");

            GlobalBlacklist originalEntry = GetExistingEntry(gblTable, gblEntry);
            EmailType type = (EmailType)gblEntry.Type;

            if (originalEntry == null)
            {
                logger.Debug("Adding: {0} [{1}]", gblEntry.Email, type);
                gblTable.Insert(new GlobalBlacklist(gblEntry.Email, type, gblEntry.Description));
            }
            else
            {
                logger.Debug("Update: {0} [{1}]", gblEntry.Email, type);
                originalEntry.Email = gblEntry.Email;
                originalEntry.Type = (int)type;
                originalEntry.Description = gblEntry.Description;
                gblTable.Update(originalEntry);
            }
        }

        /// <summary>
        /// This method will check for the existence of an specified email address in the Global BlackList table
        /// </summary>
        /// <param name="emailList">The email addresses to find</param>
        /// <param name="typeList">The types to search for</param>
        /// <returns>TRUE if any one of the specified emails is blacklisted, else FALSE</returns>
        public static bool AreEmailsBlacklisted(string[] emailList, int[] typeList, CDALFactory dalFactory, ILoggerEx logger)
        {
            CheckNullArgument(emailList, "emailList");
            CheckNullArgument(typeList, "typeList");
            CheckNullArgument(logger, "logger");
            CheckNullDalFactory(dalFactory);

            // Input addresses are lower-cased before the Contains test below. A null address
            // throws here, outside the try, and reaches the caller.
            List<string> emails = emailList.Select(item => item.ToLowerInvariant()).ToList();
            logger.Info(">> AreEmailsBlacklisted(Emails Count [{0}], Types Count [{1}]", emails.Count, typeList.Length);

            // An empty address list returns false without opening the database.
            if (emails.Count == 0)
            {
                logger.Info("No email addresses specified");
                logger.Info("<< AreEmailsBlacklisted(FALSE)");
                return false;
            }

            // Stays false unless the query below runs and finds a match.
            bool isBlacklisted = false;

            try
            {
                using (CDataAccessLayer dataAccessLayer = dalFactory.OpenWithoutTransaction(true))
                {
                    // The null-conditional leaves gblTable null when no layer was opened, and a
                    // null repository counts as not blacklisted.
                    IRepository<GlobalBlacklist> gblTable = dataAccessLayer?.GetRepositoryFor<GlobalBlacklist>();

                    //if the gblTable exists - ensure it has not been dropped by another user
                    if (gblTable != null)
                    {
                        isBlacklisted = typeList.Any()
                            ? gblTable.Any(x => emails.Contains(x.Email) && typeList.Contains(x.Type))
                            : gblTable.Any(x => emails.Contains(x.Email));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure here, including opening the layer, is logged and reported as not
                // blacklisted.
                logger.Error(string.Format("Failed to search for emails. Error Message: {0}", ex.Message));
                logger.Error(string.Format("Full Details: {0}", ex));
                isBlacklisted = false;
            }

            logger.Info("<< AreEmailsBlacklisted({0})", isBlacklisted);
            return isBlacklisted;
        }

        /// <summary>
        /// Filters by searchText when it holds non-whitespace text, then sorts by Email and counts
        /// every match into totalRecords before paging. It returns one page using the same
        /// Take/Skip arithmetic as the paged overload. totalRecords stays 0 when the layer is null
        /// or the query fails.
        /// </summary>
        public static List<GlobalBlacklist> GetGlobalBlacklist(string searchText, int pageNumber, int pageSize, out int totalRecords, CDALFactory dalFactory, ILoggerEx logger)
        {
            CheckNullDalFactory(dalFactory);
            CheckNullArgument(logger, "logger");

            logger.Info(">> GetGlobalBlacklist(Search Text [{0}] Page Number [{1}] Page Size [{2}] )", searchText, pageNumber, pageSize);

            List<GlobalBlacklist> gblEntries = new List<GlobalBlacklist>();
            totalRecords = 0;

            using (CDataAccessLayer dataAccessLayer = dalFactory.OpenWithoutTransaction(false))
            {
                try
                {
                    if (dataAccessLayer != null)
                    {
                        var gblEntriesList = dataAccessLayer.GetRepositoryFor<GlobalBlacklist>().AsQueryable();

                        if (!string.IsNullOrWhiteSpace(searchText))
                        {
                            // The filter is composed on the queryable, so it runs together with
                            // the ordering when ToList executes.
                            gblEntriesList = gblEntriesList.Where(email => email.Email.Contains(searchText));
                        }

                        gblEntries = gblEntriesList.OrderBy(email => email.Email).Select
                        (
                            email => new GlobalBlacklist
                            (
                                    email.Email, (EmailType)email.Type, email.Description
                            )
                        ).ToList();

                        // Counted before paging so callers can work out the number of pages.
                        // Example: 45 matches with pageSize 10 give totalRecords 45, while the
                        // returned list holds at most 10.
                        totalRecords = gblEntries.Count;

                        gblEntries = gblEntries.Take(pageNumber * pageSize).ToList();
                        gblEntries = gblEntries.Skip((pageNumber - 1) * pageSize).ToList();
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(string.Format("Failed to search for emails. Error Message: {0}", ex.Message));
                    logger.Error(string.Format("Full Details: {0}", ex));
                }
            }

            logger.Info("<< GetGlobalBlacklist(Returning {0} emails)", gblEntries.Count);
            return gblEntries;
        }



        /// <summary>
        /// Update the inidcation whether the global blocklist is enabled
        /// </summary>
        /// <param name="isBlocklistEnabled">Inidcatation to update</param>
        /// <param name="logger">Logger instance to use</param>
        /// <returns>
        /// TRUE if updated successfully, FALSE if an error occured
        /// <exception cref="ArgumentNullException">Thrown if logger is not specified</exception>
        /// </returns>
        public static bool Update(bool isBlocklistEnabled, ILoggerEx logger)
        {
            CheckNullArgument(logger, "logger");

            logger.Info(">> Update(isBlocklistEnabled: {0})", isBlocklistEnabled);

            bool updateSuccessful = true;

            try
            {
                CHelper.AntispamConfigAccessLayer.HandleAntiSpamDbCommand(command =>
                {
                    DbParameter blocklistEnabledParam = command.CreateParameter();
                    blocklistEnabledParam.DbType = System.Data.DbType.Int32;
                    blocklistEnabledParam.ParameterName = "@IsEnabled";
                    blocklistEnabledParam.Value = CHelper.RemotingHelper.GetIntDBValue(isBlocklistEnabled);

                    // The statement has no WHERE clause, so every row of antispam2 receives the
                    // new checkblacklist value.
                    command.CommandText = "UPDATE [antispam2] SET [checkblacklist] = ?";
                    command.Parameters.Add(blocklistEnabledParam);
                    command.ExecuteNonQuery();
                });
            }
            catch(Exception e)
            {
                logger.Error(string.Format("Error Occured while updating database. Error Message: {0}", e.Message));
                logger.Error(string.Format("Full Error Details: {0}", e.ToString()));
                updateSuccessful = false;
            }

            logger.Info("<< Update({0})", updateSuccessful.ToString());
            return updateSuccessful;
        }

        /// <summary>
        /// Get the indication whether the global blocklist is enabled or not
        /// </summary>
        /// <param name="logger">An ILoggerEx instance to use</param>
        /// <returns>
        /// TRUE if the global blocklist is enabled; FALSE if it is not
        /// <exception cref="ArgumentNullException">Thrown if logger is not specified</exception>
        /// </returns>
        public static bool GetIsGlobalBlocklistEnabled(ILoggerEx logger)
        {
            CheckNullArgument(logger, "logger");

            logger.Info(">> GetIsGlobalBlocklistEnabled ?");

            // Defaults to true, so an antispam2 table with no rows reports the blocklist as
            // enabled.
            bool isEnabled = true;

            try
            {
                CHelper.AntispamConfigAccessLayer.HandleAntiSpamDbCommand(command =>
                {
                    command.CommandText = "SELECT [checkblacklist] FROM [antispam2]";

                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        // Only the first row returned is read.
                        if (reader.Read())
                        {
                            int isEnabledAsInteger;
                            // The column is read through its string form. A value that does not
                            // parse as int, such as a null column giving an empty string, throws
                            // ArgumentException, which the catch below logs and rethrows.
                            if (!int.TryParse
                                (
                                    Convert.ToString(reader["checkblacklist"]), out isEnabledAsInteger
                                )
                            )
                            {
                                throw new ArgumentException("Cannot parse parameter checkblacklist");
                            }

                            isEnabled = CHelper.RemotingHelper.GetBooleanDBValue(isEnabledAsInteger);
                        }
                    }
                });
            }
            catch (Exception e)
            {
                // Unlike Update, read failures are rethrown after logging, so callers see the
                // exception instead of a default value.
                logger.Error(string.Format("Error Occured while updating database. Error Message: {0}", e.Message));
                logger.Error(string.Format("Full Error Details: {0}", e.ToString()));
                throw;
            }

            logger.Info(string.Format("<< GetIsGlobalBlocklistEnabled ? {0}", isEnabled));
            return isEnabled;
        }
    }


}
