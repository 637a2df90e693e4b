/*
 * Manages the SMTP user table through an ISmtpUserDataAccessLayer. Init creates the layer only
 * when CHelper.IsSMTPMode() is true, and every later call uses it, so Init must have succeeded
 * first. Each operation opens the layer, works through the SmtpUser repository, commits if it
 * writes, and closes in a finally block. Failures are caught and logged, and the caller gets
 * false, zero or an empty result rather than an exception. Email matching lowercases both sides
 * with ToLowerInvariant, so addresses compare case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;

using System.Data.SqlServerCe;
using System.IO;

using MEC.Sid;

using ZalriNia.Logger;
using MEC.Configuration.Base;
using System.Diagnostics;

namespace ZalriNia.ControlLists.SmtpUser
{
    public class CSmtpUser_DBHandler : IDisposable
    {
        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.SmtpUser");
        private ISmtpUserDataAccessLayer _dal;
        /// <summary>
        /// Logs a banner and the executing assembly's product and file versions; no data access
        /// happens until Init.
        /// </summary>
        public CSmtpUser_DBHandler()
        {
            _log.Info("=================== SMTP User ===================");
            _log.Info("Product Version: " + FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion + "File Vesion: " + FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion);
        }
        /// <summary>
        /// Dispose does not call GC.SuppressFinalize, so this finalizer still runs later; after
        /// Dispose it finds _dal null and only logs the closing separator.
        /// </summary>
        ~CSmtpUser_DBHandler()
        {
            if (_dal != null)
            {
                _dal.Dispose();
                _dal = null;
            }
            _log.Info("===============================================================");
        }

        public void Dispose()
        {
            if (_dal != null)
            {
                _dal.Dispose();
                _dal = null;
            }
        }
        /// <summary>
        /// Outside SMTP mode this returns false without creating the layer, leaving _dal null;
        /// otherwise it returns whatever the layer's own Init reports for dbPath.
        /// </summary>
        public bool Init(string dbPath)
        {
            if(CHelper.IsSMTPMode())
            {
                _dal = new CSmtpUserDataAccessLayer();
                return _dal.Init(dbPath);
            }
            else
            {
                _log.Warn("Server is not in SMTP mode...skipping initialization and returning false");
                return false;
            }
        }
        public virtual bool Add(MEC.Configuration.Base.SmtpUser user)
        {
            List<MEC.Configuration.Base.SmtpUser> list = new List<MEC.Configuration.Base.SmtpUser>();
            list.Add(user);
            return Add(list);
        }
        /// <summary>
        /// Inserts each user whose address is not yet stored; existing addresses are skipped
        /// silently and still count as success. An exception anywhere skips the Commit, is logged
        /// and gives false.
        /// </summary>
        public virtual bool Add(List<MEC.Configuration.Base.SmtpUser> list)
        {
            _log.Info(">> Add(Number of entries: {0})", list.Count);
            bool success = true;
            try
            {
                _dal.Open();
                IRepository<MEC.Configuration.Base.SmtpUser> _tempRepo = _dal.GetRepositoryFor<MEC.Configuration.Base.SmtpUser>();
                foreach (MEC.Configuration.Base.SmtpUser user in list)
                {
                    MEC.Configuration.Base.SmtpUser existing = (from d in _tempRepo
                                                                where d.Mail.ToLowerInvariant().Equals(user.Mail.ToLowerInvariant())
                                                                select d).FirstOrDefault();
                    if ((existing == null))
                    {
                        _tempRepo.Insert(user);
                    }
                }
                _dal.Commit();
            }
            catch (Exception ex)
            {
                _log.Error("Error Occured while updating database. Error Message: " + ex.Message);
                _log.Error("Full Error Details: {0}", ex.ToString());
                success = false;
            }
            finally
            {
                _dal.Close();
            }
            _log.Info("<< Add({0})", success.ToString());
            return success;
        }
        public virtual bool Delete(MEC.Configuration.Base.SmtpUser user)
        {
            List<MEC.Configuration.Base.SmtpUser> list = new List<MEC.Configuration.Base.SmtpUser>();
            list.Add(user);
            return Delete(list);
        }
        /// <summary>
        /// Deletes the stored record matching each address and ignores addresses that are not
        /// present; as with Add, an exception skips the Commit and returns false.
        /// </summary>
        public virtual bool Delete(List<MEC.Configuration.Base.SmtpUser> list)
        {
            _log.Info(">> Delete(Number of entries: {0})", list.Count);
            bool success = true;
            try
            {
                _dal.Open();
                IRepository<MEC.Configuration.Base.SmtpUser> _tempRepo = _dal.GetRepositoryFor<MEC.Configuration.Base.SmtpUser>();
                foreach (MEC.Configuration.Base.SmtpUser user in list)
                {
                    MEC.Configuration.Base.SmtpUser existing = (from d in _tempRepo
                                                                where d.Mail.ToLowerInvariant().Equals(user.Mail.ToLowerInvariant())
                                                                select d).FirstOrDefault();
                    if ((existing != null))
                    {
                        _tempRepo.Delete(existing);
                    }
                }
                _dal.Commit();
            }
            catch (Exception ex)
            {
                _log.Error("Error Occured while updating database. Error Message: " + ex.Message);
                _log.Error("Full Error Details: {0}", ex.ToString());
                success = false;
            }
            finally
            {
                _dal.Close();
            }
            _log.Info("<< Delete({0})", success.ToString());
            return success;
        }
        /// <summary>
        /// Returns the row count, or 0 on failure, which callers cannot tell apart from an empty
        /// table.
        /// </summary>
        public int GetSMTPUserTotal()
        {
            _log.Info(">> GetSMTPUserTotal()");
            int count = 0;
            try
            {
                _dal.Open();
                count = _dal.GetRepositoryFor<MEC.Configuration.Base.SmtpUser>().Count();
            }
            catch (Exception ex)
            {
                _log.Error("Error while retrieving local domains total. Error Message: {0}", ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
            }
            finally
            {
                _dal.Close();
            }
            _log.Info("SMTP User Count [{0}]", count);
            _log.Info("<< GetSMTPUserTotal()");
            return count;
        }
        /// <summary>
        /// Pages are 1-based and ordered by Mail; the returned objects carry only Mail, with ID
        /// left at its default.
        /// </summary>
        public List<MEC.Configuration.Base.SmtpUser> GetSMTPUser(int pageNumber, int pageSize)
        {
            _log.Info(">> GetSMTPUser(Page Number [{0}] Page Size [{1}] )", pageNumber, pageSize);
            List<MEC.Configuration.Base.SmtpUser> list = new List<MEC.Configuration.Base.SmtpUser>();
            try
            {
                _dal.Open();
                // The whole sorted table is materialised here before paging, so cost grows with
                // table size rather than page size.
                list = (from u in _dal.GetRepositoryFor<MEC.Configuration.Base.SmtpUser>() orderby u.Mail select new MEC.Configuration.Base.SmtpUser() { Mail = u.Mail }).ToList<MEC.Configuration.Base.SmtpUser>();
                // Keeps the first pageNumber*pageSize rows, then drops the earlier pages. Page 3
                // of size 10 keeps 30 rows and removes 20, leaving rows 21 to 30; with 25 rows it
                // keeps 25, removes 20 and returns 5; with 15 rows it removes all 15 and returns
                // none.
                list = list.Take(pageNumber * pageSize).ToList<MEC.Configuration.Base.SmtpUser>();
                // Math.Min stops RemoveRange overrunning a short list; with pageNumber 0 the count
                // goes negative, RemoveRange throws, and the caught error leaves the already empty
                // list as the result.
                list.RemoveRange(0, Math.Min(list.Count, ((pageNumber - 1) * pageSize)));
            }
            catch (Exception ex)
            {
                _log.Error("Failed to search for emails. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex);
            }
            finally
            {
                _dal.Close();
            }
            _log.Info("<< GetSMTPUser(Returning {0} users)", list.Count);
            return list;
        }
        /// <summary>
        /// Returns the ID of the first user whose address matches ignoring case, or an empty string
        /// when none matches or the lookup fails.
        /// </summary>
        public string GetUserID(string mail)
        {
            _log.Info(">> GetUserID()");
            string userid = string.Empty;
            try
            {
                _dal.Open();
                MEC.Configuration.Base.SmtpUser founduser = (from u in _dal.GetRepositoryFor<MEC.Configuration.Base.SmtpUser>() where u.Mail.ToLowerInvariant().Equals(mail.ToLowerInvariant()) select u).FirstOrDefault();
                if (founduser != null)
                {
                    userid = founduser.ID;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error while retrieving local domains total. Error Message: {0}", ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
            }
            finally
            {
                _dal.Close();
            }
            _log.Info("User ID [{0}]", userid);
            _log.Info("<< GetUserID()");
            return userid;
        }
        /// <summary>
        /// Reverse lookup: matches the ID ignoring case and returns that user's Mail, or an empty
        /// string on no match or failure.
        /// </summary>
        public string GetUserEmail(string userid)
        {
            _log.Info(">> GetUserEmail()");
            string email = string.Empty;
            try
            {
                _dal.Open();
                MEC.Configuration.Base.SmtpUser founduser = (from u in _dal.GetRepositoryFor<MEC.Configuration.Base.SmtpUser>() where u.ID.ToLowerInvariant().Equals(userid.ToLowerInvariant()) select u).FirstOrDefault();
                if (founduser != null)
                {
                    email = founduser.Mail;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error while retrieving local domains total. Error Message: {0}", ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
            }
            finally
            {
                _dal.Close();
            }
            _log.Info("User Email [{0}]", userid);
            _log.Info("<< GetUserEmail()");
            return email;
        }
    }
}
