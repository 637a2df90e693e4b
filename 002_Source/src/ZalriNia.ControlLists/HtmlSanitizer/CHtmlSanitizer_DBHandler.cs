/*
 * Reads and updates the HTML sanitizer rule stored in the database through a data access layer
 * that Init creates. Each public call opens the layer, gets typed repositories for the rule, its
 * white list and its exclusion list, does its work, and then closes the layer in a finally block.
 * Init must therefore succeed first, and no session outlives a single call. An update copies the
 * rule flags onto the stored row, reconciles both child lists by their Entry text, and then
 * flushes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using MEC.Configuration.Base;
using MEC.Configuration.Base.HtmlSanitizer;
using ZalriNia.Logger;

namespace ZalriNia.ControlLists.HtmlSanitizer
{
    public class CHtmlSanitizer_DBHandler : IDisposable
    {
        /// <summary>
        /// Protected so that the derived multi-node handler writes to the same logger.
        /// </summary>
        protected static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.HtmlSanitizer");

        /// <summary>
        /// Null until Init runs; Dispose and the finalizer check for null before releasing it.
        /// </summary>
        private IHtmlSanitizerDataAccessLayer _dal;
        private string _dbPath;

        public CHtmlSanitizer_DBHandler()
        {
            _log.Info("=================== Html Sanitizer ===================");
            // Both the product version and the file version come from the executing assembly's
            // file on disk.
            _log.Info("Product Version: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion + "File Vesion: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
        }

        /// <summary>
        /// Releases the data access layer if Init created one, then writes the closing banner that
        /// pairs with the constructor's opening one.
        /// </summary>
        ~CHtmlSanitizer_DBHandler()
        {
            if (_dal != null)
            {
                _dal.Dispose();
            }

            _log.Info("===============================================================");
        }

        /// <summary>
        /// Releases the layer's session and connection but leaves _dal set, so a later call to Open
        /// on it builds fresh ones.
        /// </summary>
        public void Dispose()
        {
            if (_dal != null)
            {
                _dal.Dispose();
            }
        }

        /// <summary>
        /// Each call replaces _dal with a new layer and returns that layer's Init result. dbPath is
        /// the folder that holds the database file, not the file itself.
        /// </summary>
        public virtual bool Init(string dbPath)
        {
            _dbPath = dbPath;
            _dal = new HtmlSanitizerDataAccessLayer();
            return _dal.Init(dbPath);
        }


        /// <summary>
        /// Returns true when the update went through or when no stored rule has aRule's ID, and
        /// false when any step inside the try threw. aRule itself must not be null, because its ID
        /// is read before the try block.
        /// </summary>
        public virtual bool UpdateSanitizerSettings(HtmlSanitizerObj aRule)
        {
            _log.Info(">> UpdateSanitizerSettings(Rule Name: [{0}])", aRule.ID);

            bool bRetVal = true;

            try
            {
                // Open and the repository calls sit inside the try, so a database failure becomes
                // a false result, and the finally block closes the layer either way.
                _dal.Open();
                IRepository<HtmlSanitizerObj> sanitizeTbl = _dal.GetRepositoryFor<HtmlSanitizerObj>();
                IRepository<HtmlWhiteListEntry> wlTbl = _dal.GetRepositoryFor<HtmlWhiteListEntry>();
                IRepository<HtmlExclusionEntry> exclusionTbl = _dal.GetRepositoryFor<HtmlExclusionEntry>();

                // IDs are matched without regard to case. Only an existing rule is updated: when
                // none matches, nothing is inserted or flushed and the method still returns true.
                HtmlSanitizerObj existingEntry = sanitizeTbl.FirstOrDefault(x => x.ID.ToLowerInvariant().Equals(aRule.ID.ToLowerInvariant()));

                if (existingEntry != null)
                {
                    // Only these four flags are copied; the stored row keeps its own ID and every
                    // other field.
                    existingEntry.IsEnabled = aRule.IsEnabled;
                    existingEntry.ScanInbound = aRule.ScanInbound;
                    existingEntry.ScanOutbound = aRule.ScanOutbound;
                    existingEntry.ExSpf = aRule.ExSpf;

                    // Update main settings
                    sanitizeTbl.Update(existingEntry);

                    // Update white list
                    List<HtmlWhiteListEntry> existingWhiteList = wlTbl.Where(x => x.ParentID == existingEntry.ID).ToList();
                    // Children were loaded by ParentID equal to the stored rule's ID, which keeps
                    // the stored casing even when aRule.ID differs in case.
                    List<HtmlWhiteListEntry> incomingWhiteList = aRule.WhiteList.ToList();
                    MergeLists(wlTbl, existingWhiteList, incomingWhiteList);

                    // Update Exclusion List
                    List<HtmlExclusionEntry> existingExclusionList = exclusionTbl.Where(x => x.ParentID == existingEntry.ID).ToList();
                    List<HtmlExclusionEntry> incomingExclusionList = aRule.Exclusions.ToList();
                    MergeLists(exclusionTbl, existingExclusionList, incomingExclusionList);

                    // Commit flushes the layer's session, which pushes the update, deletes and
                    // inserts made through the repositories.
                    _dal.Commit();
                }
            }
            catch (Exception e)
            {
                _log.Error("Failed to update database. Error Message: " + e.Message);
                _log.Error("Full Details: {0}", e.ToString());
                bRetVal = false;
            }
            finally
            {
                _dal.Close();
            }

            _log.Info("<< UpdateRule({0})", bRetVal.ToString());
            return bRetVal;
        }

        /// <summary>
        /// Reconciles a stored child list with an incoming one by comparing only Entry values.
        /// Stored rows whose Entry is absent from the incoming list are deleted, incoming rows
        /// whose Entry is not stored are inserted, and rows that match are left untouched even if
        /// their other fields differ. For example, stored {a, b} and incoming {b, c} delete a,
        /// insert c and keep b. Each item scans the whole other list, so the cost grows with the
        /// product of the two lengths.
        /// </summary>
        private static void MergeLists<T>(IRepository<T> wlTbl, List<T> existingWhiteList, List<T> incomingWhiteList) where T : IHtmlEntry
        {
            // Remove entries that do not exists anymore
            foreach (var entry in existingWhiteList)
            {
                if (!incomingWhiteList.Exists(w => w.Entry == entry.Entry))
                {
                    wlTbl.Delete(entry);
                }
            }
            // Add new entries
            foreach (var entry in incomingWhiteList)
            {
                if (!existingWhiteList.Exists(w => w.Entry == entry.Entry))
                {
                    wlTbl.Insert(entry);
                }
            }
        }

        /// <summary>
        /// Returns the first sanitizer row, or null when the table is empty. If reading throws, the
        /// error is logged and the blank HtmlSanitizerObj created up front is returned instead.
        /// </summary>
        public virtual HtmlSanitizerObj GetSanitizerOptions()
        {
            _log.Info(">> GetSanitizerOptions()");

            HtmlSanitizerObj retObj = new HtmlSanitizerObj();

            try
            {
                _dal.Open();
                IRepository<HtmlSanitizerObj> sanitizeTbl = _dal.GetRepositoryFor<HtmlSanitizerObj>();

                retObj = sanitizeTbl.FirstOrDefault();
            }
            catch (Exception e)
            {
                _log.Error("Failed to sanitizer options. Error Message: " + e.Message);
                _log.Error("Full Details: {0}", e.ToString());
            }
            finally
            {
                _dal.Close();
            }

            _log.Info("<< GetSanitizerOptions()", retObj != null ? (object)retObj.ID : null);
            return retObj;
        }
    }
}
