/*
 * Checks whether email addresses are on the global whitelist, and lists, counts, inserts and
 * upserts its entries through repositories opened from a CDALFactory. The on/off switch for the
 * whitelist lives separately in the antispam2 table, reached through a command callback on
 * CHelper's antispam access layer. Most lookups catch and log storage errors and fall back to
 * false, zero or an empty list, whereas GetIsGlobalWhitelistEnabled logs and rethrows.
 * GetExistingEntity, InsertEntry and UpsertEntry work on a repository the caller has already
 * opened, so the caller controls the session. GetProcessedEntries lowercases addresses, the same
 * normalisation AreEmailsWhitelisted applies to its inputs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ZalriNia.Logger;
using MEC.Configuration.Base.ControlLists;

namespace ZalriNia.ControlLists.GWL
{
    public static class WhiteListHelper
    {
        /// <summary>
        /// Shared null guard that the other methods call before they touch storage; the name
        /// becomes the exception's parameter name.
        /// </summary>
        public static void CheckNullArgument(object argument, string name)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        public static void CheckNullDalFactory(CDALFactory dalFactory)
        {
            // A null factory is reported under the name "_dalFactory" rather than under the
            // caller's own parameter name.
            CheckNullArgument(dalFactory, "_dalFactory");
        }

        public static bool AreEmailsWhitelisted(string[] emailList, int[] typeList, CDALFactory dalFactory, ILoggerEx logger)
        {
            CheckNullArgument(emailList, "emailList");
            CheckNullArgument(typeList, "typeList");
            CheckNullArgument(logger, "logger");
            CheckNullDalFactory(dalFactory);

            var emails = emailList.Select(item => item.ToLowerInvariant()).Distinct().ToList();
            var strEmails = string.Join(", ", emails);
            logger.Info(">> AreEmailsWhitelisted(Emails : {0} Count [{1}], Types Count [{2}]", strEmails, emails.Count, typeList.Length);
            // An empty emailList returns false without opening a session.
            if (emails.Count == 0)
            {
                logger.Info("No email addresses specified");
                logger.Info("<< AreEmailsWhitelisted(FALSE)");
                return false;
            }

            bool result;
            try
            {
                using (var session = dalFactory.OpenWithoutTransaction(true))
                {
                    // A null session or repository throws inside the try block, so it is logged
                    // and reported as false, like any other failure.
                    CheckNullArgument(session, "gwlDal");
                    var gwlTable = session.GetRepositoryFor<GlobalWhitelist>();

                    CheckNullArgument(gwlTable, "gwlTable");

                    result = typeList.Any() ? 
                        gwlTable.Any(x => emails.Contains(x.Email) && typeList.Contains(x.Type)) :
                        gwlTable.Any(x => emails.Contains(x.Email));
                }
            }
            catch (Exception ex)
            {
                // Every failure while opening the session or running the query yields false, so
                // the caller sees the same result as for an address that is not whitelisted.
                logger.Error("Failed to search for emails. Error Message: " + ex.Message);
                logger.Error("Full Details: {0}", ex);
                result = false;
            }

            logger.Info("<< AreEmailsWhitelisted({0})", result);
            return result;
        }


        public static bool Update(bool isWhitelistEnabled, ILoggerEx logger)
        {
            CheckNullArgument(logger, "logger");
            logger.Info(">> Update(isWhitelistEnabled: {0})", isWhitelistEnabled);
            
            bool result = true;
            try
            {
                // The update runs inside a callback that receives a database command. Any
                // exception that escapes the callback is caught below and turns the result to
                // false.
                CHelper.AntispamConfigAccessLayer.HandleAntiSpamDbCommand(command =>
                {
                    var param = command.CreateParameter();
                    param.DbType = DbType.Int32;
                    param.ParameterName = "@IsGeneralWhitelistEnabled";
                    // The flag is stored as an Int32 value produced by GetIntDBValue;
                    // GetIsGlobalWhitelistEnabled reads it back with GetBooleanDBValue.
                    param.Value = CHelper.RemotingHelper.GetIntDBValue(isWhitelistEnabled);
                
                    // The statement has no WHERE clause, so it sets checkwhitelist on every row of
                    // antispam2. The single added parameter supplies the value for the one ?
                    // placeholder.
                    command.CommandText = "UPDATE [antispam2] SET [checkwhitelist] = ?";
                    command.Parameters.Add(param);
                                    
                    command.ExecuteNonQuery();
                });
            }
            catch (Exception ex)
            {
                logger.Error("Error Occured while updating database. Error Message: " + ex.Message);
                logger.Error("Full Error Details: {0}", ex.ToString());

                result = false;
            }

            logger.Info("<< Update({0})", result.ToString());
            return result;
        }

        public static bool GetIsGlobalWhitelistEnabled(ILoggerEx logger)
        {
            CheckNullArgument(logger, "logger");
            logger.Info(">> GetIsGlobalWhitelistEnabled ?");


            bool isEnabled = true;
            try
            {
                CHelper.AntispamConfigAccessLayer.HandleAntiSpamDbCommand(command =>
                {
                    command.CommandText = "SELECT [checkwhitelist] FROM [antispam2]";
                    using (var reader = command.ExecuteReader())
                    {
                        // Only the first row is read. An empty table throws
                        // InvalidOperationException, which the catch below logs and rethrows, so
                        // unlike the other getters this method has no fallback value.
                        if (reader.Read())
                        {
                            isEnabled = CHelper.RemotingHelper.GetBooleanDBValue(Convert.ToInt32(reader["checkwhitelist"]));
                            return;
                        }

                        throw new InvalidOperationException("checkwhitelist column was not found in antispam2 table in antispam configuration db");
                    }
                });

            }
            catch (Exception ex)
            {
                logger.Error("Error Occured while updating database. Error Message: " + ex.Message);
                logger.Error("Full Error Details: {0}", ex.ToString());

                // A bare throw rethrows the exception with its original stack trace intact.
                throw;
            }

            logger.Info(string.Format("<< GetIsGlobalWhitelistEnabled ? {0}", isEnabled));
            return isEnabled;
        }

        // Total Count.
        public static int GetGlobalWhitelistTotal(CDALFactory dalFactory, ILoggerEx logger)
        {
            CheckNullDalFactory(dalFactory);
            logger.Info(">> GetGlobalWhitelistTotal()");

            int total = 0;
            // The session is opened and null-checked outside the try block, so those failures
            // reach the caller and are not logged here.
            using (var dal = dalFactory.OpenWithoutTransaction(false))
            {
                CheckNullArgument(dal, "gwlDal");
                try
                {
                    // A failed count is logged and reported as 0, the same value an empty table
                    // gives.
                    total = dal.GetRepositoryFor<GlobalWhitelist>().Count();
                }
                catch (Exception ex)
                {
                    logger.Error("Error while retrieving global whitelist total. Error Message: {0}", ex.Message);
                    logger.Error("Full Details: {0}", ex.ToString());
                }
            }

            logger.Info("Global Whitelist Count [{0}]", total);
            logger.Info("<< GetGlobalWhitelistTotal()");
            return total;
        }

        public static List<GlobalWhitelist> GetGlobalWhitelist(int pageNumber, int pageSize, CDALFactory dalFactory,
                                                               ILoggerEx logger)
        {
            CheckNullDalFactory(dalFactory);
            logger.Info(">> GetAllGlobalWhitelist(Page Number [{0}] Page Size [{1}] )", pageNumber, pageSize);

            List<GlobalWhitelist> result = new List<GlobalWhitelist>();

            using (var dal = dalFactory.OpenWithoutTransaction(false))
            {
                CheckNullArgument(dal, "gwlDal");

                try
                {
                    // The whole table is ordered by Email and loaded, then paged in memory with a
                    // 1-based pageNumber. For pageNumber 3 and pageSize 10, Take keeps the first
                    // 30 rows and RemoveRange drops the first 20, leaving rows 21 to 30. With only
                    // 15 rows, Math.Min limits the removal to 15, which gives an empty page.
                    // pageNumber 0 empties the list at Take and gives RemoveRange a negative
                    // count; its exception is logged and the empty list is returned.
                    var gwlTable = dal.GetRepositoryFor<GlobalWhitelist>().OrderBy(email => email.Email);
                    // Each row is rebuilt through the constructor from Email, Type and Description
                    // only, so the stored Id is not passed on to the returned objects.
                    result = gwlTable.Select(
                            email => new GlobalWhitelist(email.Email, (EmailType)email.Type, email.Description))
                                     .ToList();
                    result = result.Take(pageNumber*pageSize).ToList();
                    result.RemoveRange(0, Math.Min(result.Count, (pageNumber - 1)*pageSize));
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to search for emails. Error Message: " + ex.Message);
                    logger.Error("Full Details: {0}", ex);
                }
            }

            logger.Info("<< GetAllGlobalWhitelist(Returning {0} emails)", result.Count);
            return result;
        }

        public static List<GlobalWhitelist> GetAllGlobalWhitelist(CDALFactory dalFactory, ILoggerEx logger)
        {
            CheckNullDalFactory(dalFactory);
            logger.Info(">> GetAllGlobalWhitelist()");

            List<GlobalWhitelist> result = new List<GlobalWhitelist>();

            using (var dal = dalFactory.OpenWithoutTransaction(false))
            {
                CheckNullArgument(dal, "gwlDal");

                try
                {
                    IRepository<GlobalWhitelist> gwlTable = dal.GetRepositoryFor<GlobalWhitelist>();
                    // Rows are copied in the same way as in GetGlobalWhitelist, but in whatever
                    // order the repository yields them and without paging.
                    result = gwlTable.Select(
                            email => new GlobalWhitelist(email.Email, (EmailType)email.Type, email.Description)).ToList();
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to search for emails. Error Message: " + ex.Message);
                    logger.Error("Full Details: {0}", ex);
                }
            }

            logger.Info("<< GetAllGlobalWhitelist(Returning {0} emails)", result.Count);
            return result;
        }

        public static GlobalWhitelist GetExistingEntity(IRepository<GlobalWhitelist> table, GlobalWhitelist entry)
        {
            CheckNullArgument(table, "table");
            CheckNullArgument(entry, "entry");

            // Type goes through EmailType and back to int, so the query compares the stored Type
            // with entry.Type's numeric value. Email is compared with Equals as given, without
            // lowercasing. The result is null when no row has that pair.
            EmailType type = (EmailType)entry.Type;
            var existing =
                table.FirstOrDefault(x => x.Email.Equals(entry.Email) && x.Type == (int) type);
            return existing;
        }

        public static bool InsertEntry(IRepository<GlobalWhitelist> table, GlobalWhitelist entry)
        {
            CheckNullArgument(table, "table");
            CheckNullArgument(entry, "entry");

            EmailType type = (EmailType)entry.Type;
            // A row that already has the same Email and Type makes the method return false without
            // inserting anything.
            var existing = GetExistingEntity(table, entry);
            if (existing != null)
            {
                return false;
            }

            try
            {
                table.Insert(new GlobalWhitelist(entry.Email, type, entry.Description));
            }
            catch (System.Data.SqlServerCe.SqlCeException ex)
            {
                // A SqlCeException whose NativeError is 25016 is ignored, and the method still
                // returns true. Every other native error is rethrown to the caller.
                if (ex.NativeError != 25016)
                {
                    throw;
                }
            }

            return true;
        }

        public static void UpsertEntry(IRepository<GlobalWhitelist> table, GlobalWhitelist entry, ILoggerEx logger)
        {
            CheckNullArgument(table, "table");
            CheckNullArgument(entry, "entry");
            CheckNullArgument(logger, "logger");

            EmailType type = (EmailType)entry.Type;
            // The lookup already requires an equal Email and Type, so when a row is found the
            // assignments below effectively change only its Description.
            var existing = GetExistingEntity(table, entry);
            if (existing == null)
            {
                logger.Debug("Adding: {0} [{1}]", entry.Email, type);
                table.Insert(new GlobalWhitelist(entry.Email, type, entry.Description));
            }
            else
            {
                logger.Debug("Update: {0} [{1}]", entry.Email, type);
                existing.Email = entry.Email;
                existing.Type = (int) type;
                existing.Description = entry.Description;
                table.Update(existing);
            }
        }

        public static List<GlobalWhitelist> GetProcessedEntries(IEnumerable<GlobalWhitelist> entries)
        {
            CheckNullArgument(entries, "entries");
            // Builds new objects with a lowercased Email and the same Type and Description,
            // leaving the input entries unchanged. An entry with a null Email throws here.
            return entries.Select(x => new GlobalWhitelist(x.Email.ToLowerInvariant(), (EmailType)x.Type, x.Description)).ToList();
        }
    }
}
