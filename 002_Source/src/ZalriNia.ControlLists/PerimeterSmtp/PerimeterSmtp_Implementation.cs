/*
 * Wraps the perimeter SMTP data access layer in logged operations that add, update, delete, count
 * and page perimeter SMTP server entries, and that read or write the specified-server flag. Init
 * creates a fresh CPerSmtpDataAccessLayer and initializes it. Each later operation opens the
 * layer's session, does its work and closes it again in a finally block, so no session outlives a
 * call. Entries are matched by IP compared case-insensitively. Failures are logged and turned into
 * a false, zero or empty-list result. The exception is Update and GetSpecifiedServer, which call
 * Open before their try block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Linq;
using ZalriNia.Logger;
using MEC.Configuration.Base;
namespace ZalriNia.ControlLists.PerimeterSmtp
{
    #region DBHandler

    public class CPerSmtp_DBHandler : IDisposable
    {
        #region Constructor & Destructor

        public CPerSmtp_DBHandler()
        {
            _log.Info("=================== Perimeter SMTP Server ===================");
            _log.Info("Product Version: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion +
                    "File Vesion: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
        }

        /// <summary>
        /// Disposes the layer if Dispose has not already done so. Dispose nulls _dal, so the second
        /// of the two calls does nothing.
        /// </summary>
        ~CPerSmtp_DBHandler()
        {
            if (_dal != null)
            {
                _dal.Dispose();
                _dal = null;
            }
            _log.Info("===============================================================");
        }

        #endregion Constructor & Destructor

        #region IDisposable Members

        /// <summary>
        /// Desposes the Data Access Layer
        /// </summary>
        public void Dispose()
        {
            if (_dal != null)
            {
                _dal.Dispose();
                _dal = null;
            }
        }

        #endregion IDisposable Members

        #region Public methods

        /// <summary>
        /// Initializes the DBHandler
        /// </summary>
        public bool Init(string dbPath)
        {

            // _dal stays null until this runs, so Init must precede every other operation.
            _dal = new CPerSmtpDataAccessLayer();

            return _dal.Init(dbPath);

        }

        /// <summary>
        /// Adds perimeter smtp server into the database
        /// </summary>
        /// <param name="prm">PerimeterSmtpServer</param>
        /// <returns>True if successful. False Otherwise.</returns>
        public virtual bool AddOrUpdate(PerimeterSmtpServer prm)
        {
            // Wraps the single entry in a list so that it follows the same path as a batch.
            List<PerimeterSmtpServer> list = new List<PerimeterSmtpServer>();

            list.Add(prm);

            return AddOrUpdate(list);
        }

        /// <summary>
        /// Adds perimeter smtp servers to the database
        /// </summary>
        /// <param name="list">List of PerimeterSmtpServer</param>
        /// <returns>True if successful. False Otherwise.</returns>
        public virtual bool AddOrUpdate(List<PerimeterSmtpServer> list)
        {
            _log.Info(">> AddOrUpdate(Number of entries: {0})", list.Count);
            bool response = true;
            try
            {
                _dal.Open();
                IRepository<PerimeterSmtpServer> perimeterSmtpRepository = _dal.GetRepositoryFor<PerimeterSmtpServer>();
                foreach (PerimeterSmtpServer perim in list)
                {
                    // The lookup lowercases both IPs, so a stored "Host1" matches an incoming
                    // "HOST1" and is updated instead of duplicated.
                    PerimeterSmtpServer existing = perimeterSmtpRepository.FirstOrDefault(x => x.IP.ToLowerInvariant().Equals(perim.IP.ToLowerInvariant()));
                    if (null == existing)
                    {
                        perimeterSmtpRepository.Insert(perim);
                    }
                    else
                    {
                        // Only Description is copied; the stored row keeps its own IP text and ID.
                        existing.Description = perim.Description;
                        perimeterSmtpRepository.Update(existing);
                    }
                }
                // One flush after the loop writes every insert and update. If any step throws,
                // Commit is skipped and Close still runs in finally.
                _dal.Commit();
            }
            catch (Exception exc)
            {
                _log.Error("Error Occured while updating database. Error Message: " + exc.Message);
                _log.Error("Full Error Details: {0}", exc.ToString());
                response = false;
            }
            finally
            {
                _dal.Close();
            }
            _log.Info("<< AddOrUpdate({0})", response.ToString());
            return response;
        }

        /// <summary>
        /// Updates the specified server setting in the database
        /// </summary>
        /// <param name="onlySmtpServer">true for enabled</param>
        /// <returns>True if successful. False Otherwise.</returns>
        public virtual bool Update(bool onlySmtpServer)
        {
            _log.Info(">> Update(isSpecifiedServer: {0})", onlySmtpServer);
            bool response = true;
            // Open runs before the try, so an exception from it reaches the caller without Close.
            // Open logs connection failures itself.
            _dal.Open();
            try
            {
                _dal.UpdateOnlySmtpServer(onlySmtpServer);
            }
            catch (Exception exc)
            {
                _log.Error("Error Occured while updating database. Error Message: " + exc.Message);
                _log.Error("Full Error Details: {0}", exc.ToString());
                response = false;
            }
            finally
            {
                _dal.Close();
            }
            _log.Info("<< AddOrUpdate({0})", response.ToString());
            return response;
        }

        public virtual bool GetSpecifiedServer()
        {
            _log.Info(">> GetSpecifiedServer()");
            bool response = false;
            _dal.Open();
            try
            {
                // A read failure yields false, which cannot be told apart from a stored false.
                response = _dal.GetNotPerimeterSmtp();
            }
            catch (Exception exc)
            {
                _log.Error("Error Occured while updating database. Error Message: " + exc.Message);
                _log.Error("Full Error Details: {0}", exc.ToString());
                response = false;
            }
            finally
            {
                _dal.Close();
            }
            _log.Info("<< GetSpecifiedServer({0})", response.ToString());
            return response;
        }

        /// <summary>
        /// Deletes perimeter smtp server to the database
        /// </summary>
        /// <param name="prm">PerimeterSmtpServer</param>
        /// <returns>True if successful. False Otherwise.</returns>
        public virtual bool Delete(PerimeterSmtpServer prm)
        {
            List<PerimeterSmtpServer> list = new List<PerimeterSmtpServer>();

            list.Add(prm);

            return Delete(list);
        }

        /// <summary>
        /// Deletes list of perimeter smtp servers from the Database
        /// </summary>
        /// <param name="list">List of PerimeterSmtpServer</param>
        /// <returns>True if successful. False Otherwise.</returns>
        public virtual bool Delete(List<PerimeterSmtpServer> list)
        {
            _log.Info(">> Delete(Number of entries: {0})", list.Count);
            bool response = true;
            try
            {
                _dal.Open();
                IRepository<PerimeterSmtpServer> perimeterSmtpRepository = _dal.GetRepositoryFor<PerimeterSmtpServer>();
                foreach (PerimeterSmtpServer perim in list)
                {
                    // Uses the same case-insensitive IP match as AddOrUpdate. Entries with no
                    // match are skipped and do not make the result false.
                    PerimeterSmtpServer existing = perimeterSmtpRepository.FirstOrDefault(x => x.IP.ToLowerInvariant().Equals(perim.IP.ToLowerInvariant()));
                    if (null != existing)
                    {
                        perimeterSmtpRepository.Delete(existing);
                    }
                }
                _dal.Commit();
            }
            catch (Exception exc)
            {
                _log.Error("Error Occured while updating database. Error Message: " + exc.Message);
                _log.Error("Full Error Details: {0}", exc.ToString());
                response = false;
            }
            finally
            {
                _dal.Close();
            }
            _log.Info("<< Delete({0})", response.ToString());
            return response;
        }

        public int GetPerimtersTotal()
        {
            _log.Info(">> GetPerimtersTotal()");
            int total = 0;
            try
            {
                _dal.Open();
                // An error leaves the total at 0, the same as an empty table.
                total = _dal.GetRepositoryFor<PerimeterSmtpServer>().Count();
            }
            catch (Exception e)
            {
                _log.Error("Error while retrieving local domains total. Error Message: {0}", e.Message);
                _log.Error("Full Details: {0}", e.ToString());
            }
            finally
            {
                _dal.Close();
            }
            _log.Info("Perimeter SMTP Servers Count [{0}]", total);
            _log.Info("<< GetPerimtersTotal()");
            return total;
        }

        public List<PerimeterSmtpServer> GetPerimeterSMTPServer(int pageNumber, int pageSize)
        {
            _log.Info(">> GetPerimeterSMTPServer(Page Number [{0}] Page Size [{1}] )", pageNumber, pageSize);

            List<PerimeterSmtpServer> perims = new List<PerimeterSmtpServer>();
            try
            {
                _dal.Open();
                // Loads the whole table ordered by IP as a string and copies each row into a new
                // object without its ID.
                perims = _dal.GetRepositoryFor<PerimeterSmtpServer>().OrderBy(x => x.IP).Select(x => new PerimeterSmtpServer { IP = x.IP, Description = x.Description }).ToList();
                // Keeps the first pageNumber*pageSize rows and then drops the earlier pages. For
                // example, with 25 rows, page 3 and size 10, Take(30) keeps 25 and RemoveRange
                // removes min(25, 20) = 20, leaving rows 21 to 25. Page 1 removes nothing.
                perims = perims.Take(pageNumber * pageSize).ToList();
                perims.RemoveRange(0, Math.Min(perims.Count, (pageNumber - 1) * pageSize));
            }
            catch (Exception exc)
            {
                _log.Error("Failed to search for emails. Error Message: " + exc.Message);
                _log.Error("Full Details: {0}", exc);
            }
            finally
            {
                _dal.Close();
            }
            _log.Info("<< GetPerimeterSMTPServer(Returning {0} perimeters)", perims.Count);
            return perims;
        }

        public List<PerimeterSmtpServer> GetAllPerimeterSMTPServer()
        {
            _log.Info(">> GetAllPerimeterSMTPServer()");

            List<PerimeterSmtpServer> perims = new List<PerimeterSmtpServer>();
            try
            {
                _dal.Open();
                // Unlike the paged call, this one copies ID as well and applies no ordering.
                perims = _dal.GetRepositoryFor<PerimeterSmtpServer>().Select(x => new PerimeterSmtpServer { ID=x.ID, IP = x.IP, Description = x.Description }).ToList();
            }
            catch (Exception exc)
            {
                _log.Error("Failed to search for emails. Error Message: " + exc.Message);
                _log.Error("Full Details: {0}", exc);
            }
            finally
            {
                _dal.Close();
            }
            _log.Info("<< GetAllPerimeterSMTPServer(Returning {0} perimeters)", perims.Count);
            return perims;
        }

        #endregion Public methods

        #region Private Members

        private IPerSmtpDataAccessLayer _dal;

        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.PerSmtp");

        #endregion Private Members
    }

    #endregion DBHandler
}
