/*
 * Manages local domain records through a data access layer that holds two stores: an ME repository
 * of full domain entries, and an MSEC repository of items keyed by the same name. Init creates the
 * layer and must run before any other call. Each public operation then opens a session, works on
 * the repositories and closes the session in a finally block. Writes go to both stores and commit
 * once per batch, so if any entry fails the commit is never reached and the method returns false.
 * Reads return detached copies of the ME entries, either as a count, as one page ordered by Entry,
 * or all at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.IO;

using MEC.Configuration.Base;
using ZalriNia.Logger;

namespace ZalriNia.ControlLists.LocalDomain
{
    public class CLclDom_DBHandler : IDisposable
    {
        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.LocalDomain");
        /// <summary>
        /// Created by Init and released by Dispose or the finalizer. Every operation dereferences
        /// it, so calling one before Init makes the Close in its finally block throw outside the
        /// catch.
        /// </summary>
        private ILocalDomainDataAccessLayer _lclDomDal;

        #region Constructors

        /// <summary>
        /// Writes a banner with the product and file versions read from this assembly's file. No
        /// data access happens until Init.
        /// </summary>
        public CLclDom_DBHandler()
        {
            _log.Info("=================== Local Domains ===================");
            _log.Info("Product Version: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion +
                      "File Vesion: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
        }

        #endregion

        #region Destructors

        /// <summary>
        /// Releases the data access layer if Dispose has not already done so, then logs the closing
        /// banner.
        /// </summary>
        ~CLclDom_DBHandler()
        {
            if (_lclDomDal != null)
            {
                _lclDomDal.Dispose();
                _lclDomDal = null;
            }
            _log.Info("===============================================================");
        }

        /// <summary>
        /// Nulling the field after disposing makes a second call do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_lclDomDal != null)
            {
                _lclDomDal.Dispose();
                _lclDomDal = null;
            }
        }

        #endregion

        public bool Init(string dbPath)
        {
            // Each call builds a fresh layer for the given database path and returns the bool from
            // the layer's Init as is.
            _lclDomDal = new CLocalDomainDataAccessLayer();
            return _lclDomDal.Init(dbPath);
        }

        #region AddOrUpdate

        public virtual bool AddOrUpdate(MELocalDomain lclDom)
        {
            // Wraps the single entry so it goes through the virtual list overload as a batch of
            // one, which is why a subclass that overrides the list version also changes this path.
            var oLst = new List<MELocalDomain> { lclDom };
            return AddOrUpdate(oLst);
        }

        public virtual bool AddOrUpdate(List<MELocalDomain> lclDoms)
        {
            // A null list throws here, before the try block, so the exception reaches the caller
            // instead of turning into false.
            _log.Info(">> AddOrUpdate(Number of entries: {0})", lclDoms.Count);
            bool res = true;

            try
            {
                // open session & transaction - REMEMBER TO COMMIT
                _lclDomDal.Open();

                IRepository<MELocalDomain> oMECreps = _lclDomDal.GetMERepositoryFor<MELocalDomain>();
                IRepository<MSECLocalDomain> oMSECreps = _lclDomDal.GetMSECRepositoryFor<MSECLocalDomain>();

                // Matching is case-insensitive on Entry, so "Example.com" and "example.com"
                // address the same row. A null Entry, whether passed in or stored, throws and
                // fails the whole batch.
                foreach (MELocalDomain lclDom in lclDoms)
                {
                    // Add/Update ME Entity
                    MELocalDomain oMElclDom = (from x in oMECreps
                                               where x.Entry.ToLowerInvariant().Equals(lclDom.Entry.ToLowerInvariant())
                                               select x).FirstOrDefault();
                    // A new name inserts the passed object itself. An existing row keeps its
                    // stored Entry spelling, ID and Dkim settings, and takes only the new
                    // Description.
                    if (oMElclDom == null)
                        oMECreps.Insert(lclDom);
                    else
                    {
                        oMElclDom.Description = lclDom.Description;

                        oMECreps.Update(oMElclDom);
                    }

                    // Add MSEC Entity
                    MSECLocalDomain oMSEClclDom = (from x in oMSECreps
                                                   where x.Item.ToLowerInvariant().Equals(lclDom.Entry.ToLowerInvariant())
                                                   select x).FirstOrDefault();
                    // The MSEC item is only ever created, never changed, and gets an empty
                    // ParentID. An existing item for the name is left as it is.
                    if (oMSEClclDom == null)
                        oMSECreps.Insert(new MSECLocalDomain { Item = lclDom.Entry, ParentID = string.Empty });
                }

                // Reached only when every entry succeeded, so a single failing entry means none of
                // the batch is committed here.
                _lclDomDal.Commit();
            }
            catch (Exception eX)
            {
                // log a message
                _log.Error("Error Occured while updating database. Error Message: " + eX.Message);
                _log.Error("Full Error Details: {0}", eX.ToString());

                res = false;
            }
            finally
            {
                // close manager
                _lclDomDal.Close();
            }

            _log.Info("<< AddOrUpdate({0})", res.ToString());
            return res;
        }

        #endregion

        #region Delete

        public virtual bool Delete(MELocalDomain lclDom)
        {
            var oLst = new List<MELocalDomain> { lclDom };
            return Delete(oLst);
        }

        public virtual bool Delete(List<MELocalDomain> lclDoms)
        {
            _log.Info(">> Delete(Number of entries: {0})", lclDoms.Count);
            bool res = true;

            try
            {
                // open session & transaction - REMEMBER TO COMMIT
                _lclDomDal.Open();

                IRepository<MELocalDomain> oMEreps = _lclDomDal.GetMERepositoryFor<MELocalDomain>();
                IRepository<MSECLocalDomain> oMSECreps = _lclDomDal.GetMSECRepositoryFor<MSECLocalDomain>();

                // Each name is removed from both stores independently. A name found in only one
                // store is still removed there, and a name found in neither is skipped without
                // error.
                foreach (MELocalDomain lclDom in lclDoms)
                {
                    // Delete from ME entity
                    MELocalDomain oMElclDom = (from x in oMEreps
                                               where x.Entry.ToLowerInvariant().Equals(lclDom.Entry.ToLowerInvariant())
                                               select x).FirstOrDefault();
                    // FirstOrDefault removes at most one row per name, so rows that differ from
                    // the name only in case each need another call.
                    if (oMElclDom != null)
                    {
                        _log.Info("Found: ({0})", (oMElclDom != null ? oMElclDom.Entry : null));
                        oMEreps.Delete(oMElclDom);
                        _log.Info("Deleted form config db: ({0})", lclDom.Entry);
                    }

                    // Delete from MSEC entity
                    MSECLocalDomain oMSEClclDom = (from x in oMSECreps
                                                   where x.Item.ToLowerInvariant().Equals(lclDom.Entry.ToLowerInvariant())
                                                   select x).FirstOrDefault();
                    if (oMSEClclDom != null)
                    {
                        _log.Info("Found: ({0})", (oMSEClclDom != null ? oMSEClclDom.Item : null));
                        oMSECreps.Delete(oMSEClclDom);
                        _log.Info("Deleted form avapi db: ({0})", lclDom.Entry);
                    }
                }

                // As in AddOrUpdate, any exception skips the commit and yields false.
                _lclDomDal.Commit();
            }
            catch (Exception eX)
            {
                // log a message
                _log.Error("Error Occured while updating database. Error Message: " + eX.Message);
                _log.Error("Full Error Details: {0}", eX.ToString());

                res = false;
            }
            finally
            {
                // close manager
                _lclDomDal.Close();
            }

            _log.Info("<< Delete({0})", res.ToString());
            return res;
        }

        #endregion

        #region Search

        public int GetLocalDomainsTotal()
        {
            _log.Info(">> GetLocalDomainsTotal()");
            // Stays 0 when the query fails, so a failure returns the same value as an empty store;
            // only the log tells the two apart.
            int nTotal = 0;

            try
            {
                // open a session
                _lclDomDal.Open();

                // get the repository
                IRepository<MELocalDomain> oMEreps = _lclDomDal.GetMERepositoryFor<MELocalDomain>();

                // Counts the ME repository alone; MSEC items are not included.
                nTotal = oMEreps.Count();
            }
            catch (Exception eX)
            {
                _log.Error("Error while retrieving local domains total. Error Message: {0}", eX.Message);
                _log.Error("Full Details: {0}", eX.ToString());
            }
            finally
            {
                // close session
                _lclDomDal.Close();
            }

            _log.Info("Local Domains Count [{0}]", nTotal);
            _log.Info("<< GetLocalDomainsTotal()");
            return nTotal;
        }

        // Get one page of local domains
        public List<MELocalDomain> GetLocalDomain(int pageNumber, int pageSize)
        {
            _log.Info(">> GetLocalDomain(Page Number [{0}] Page Size [{1}] )", pageNumber, pageSize);
            // Stays empty on failure. Results are new objects carrying only Entry and Description,
            // and the whole table is loaded and sorted by Entry before the page is cut in memory.
            List<MELocalDomain> lclDomList = new List<MELocalDomain>();

            try
            {
                // open a new session
                _lclDomDal.Open();

                // Get the repository
                IRepository<MELocalDomain> oMECreps = _lclDomDal.GetMERepositoryFor<MELocalDomain>();

                // retrieve local domains (very expensive operation)
                lclDomList = (from x in oMECreps
                              orderby x.Entry
                              select new MELocalDomain { Entry = x.Entry, Description = x.Description }).ToList();
                ;
                // Pages are 1-based: Take keeps the first pageNumber*pageSize rows and RemoveRange
                // drops the rows of earlier pages. For page 3 of size 10 over 25 rows, Take keeps
                // 25 and RemoveRange drops min(25, 20) = 20, leaving rows 21 to 25. Page 4 keeps
                // 25 and drops all 25, returning an empty list.
                lclDomList = (from x in lclDomList.Take(pageNumber * pageSize) select x).ToList();
                // With pageNumber 0, Take returns nothing and the count passed to RemoveRange is
                // negative, so it throws, the catch logs it, and the empty list is returned.
                lclDomList.RemoveRange(0, Math.Min(lclDomList.Count, (pageNumber - 1) * pageSize));
            }
            catch (Exception eX)
            {
                // log a message
                _log.Error("Failed to search for emails. Error Message: " + eX.Message);
                _log.Error("Full Details: {0}", eX.ToString());
            }
            finally
            {
                // close manager
                _lclDomDal.Close();
            }

            _log.Info("<< GetLocalDomain(Returning {0} local domains)", lclDomList.Count);
            return lclDomList;
        }

        public List<MELocalDomain> GetAllLocalDomains()
        {
            _log.Info(">> GetAllLocalDomains()");
            // Copies every listed field, including ID and the Dkim settings, into new objects in
            // the repository's own order. On failure the empty list is returned.
            List<MELocalDomain> oLclDomList = new List<MELocalDomain>();

            try
            {
                // Open a session
                _lclDomDal.Open();

                // get repository
                IRepository<MELocalDomain> oMECreps = _lclDomDal.GetMERepositoryFor<MELocalDomain>();

                // select entities
                oLclDomList = (from x in oMECreps
                               select new MELocalDomain
                               {
                                   ID = x.ID,
                                   Entry = x.Entry,
                                   Description = x.Description,
                                   DkimEnabled = x.DkimEnabled,
                                   DkimPrivateKeyStore = x.DkimPrivateKeyStore,
                                   DkimPrivateKeyInfo = x.DkimPrivateKeyInfo,
                                   DkimSignatureTtl = x.DkimSignatureTtl,
                                   DkimKeyCacheTimeoutMinutes = x.DkimKeyCacheTimeoutMinutes,
                                   DkimHeadersFrom = x.DkimHeadersFrom,
                                   DkimHeadersTo = x.DkimHeadersTo,
                                   DkimHeadersSubject = x.DkimHeadersSubject,
                                   DkimHeadersDate = x.DkimHeadersDate,
                                   DkimHeadersMessageId = x.DkimHeadersMessageId,
                                   DkimSelector = x.DkimSelector
                               }).ToList();
            }
            catch (Exception eX)
            {
                // log a message
                _log.Error("Failed to search for emails. Error Message: " + eX.Message);
                _log.Error("Full Details: {0}", eX.ToString());
            }
            finally
            {
                // close manager
                _lclDomDal.Close();
            }

            _log.Info("<< GetAllLocalDomains(Returning {0} local domains)", oLclDomList.Count);
            return oLclDomList;
        }

        #endregion

    }
}
