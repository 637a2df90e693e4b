/*
 * Stores and reads decompression engine rules and their exclusion entries through a data access
 * layer that Init creates for a database path. Each rule and exclusion method opens that layer,
 * gets a repository for the entity type and does its work. The layer is closed in a finally block,
 * and writes are committed before it closes. Rules are found by a case-insensitive DisplayName
 * match, and an exclusion is tied to its rule through ParentID, which holds that rule's ID. Write
 * methods catch every exception, log it and return false, while read methods return a blank or
 * empty result instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Reflection;

using ZalriNia.Logger;
using ICSharpCode.SharpZipLib.Zip;
using FluentNHibernate.Mapping;

using MEC.Configuration.Base.ContentFilteringRules;

namespace ZalriNia.ControlLists.ContentFiltering.DecompressionEngine
{
    using DecompressionEngine = MEC.Configuration.Base.ContentFilteringRules.DecompressionEngine;

    /// <summary>
    /// Init must be called before any rule or exclusion method, because those all use _deDal and
    /// only Init assigns it. Every call on one instance opens and closes that same layer.
    /// </summary>
    public class CDecEng_DBHandler:IDisposable
    {
        /// <summary>
        /// Static, so one logger is shared by all instances.
        /// </summary>
        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.DecompressionEngine");
        /// <summary>
        /// Null until Init runs; Dispose or the finalizer release it.
        /// </summary>
        private ICntFltrDataAccessLayer _deDal;

        /// <summary>The page size that makes GetDecompressionEngineRule's page number a row number.</summary>
        public static class SearchCriteria
        {
            public const int ByRowNumber = 1;
        }


        /// <summary>
        /// Only logs a banner with the product and file version read from the executing assembly's
        /// file. No database work happens until Init.
        /// </summary>
        public CDecEng_DBHandler()
        {
            _log.Info("=================== Decompression Engine ===================");
            _log.Info("Product Version: "
                      + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion +
                      "File Vesion: " +
                      FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
        }

        /// <summary>
        /// Releases the data access layer if Init created one, then logs the closing banner line,
        /// which Dispose does not log.
        /// </summary>
        ~CDecEng_DBHandler()
        {
            if (_deDal != null)
            {
                _deDal.Dispose();
            }
            _log.Info("===============================================================");
        }

        /// <summary>
        /// Releases the data access layer when Init has created one; before Init this does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_deDal != null)
            {
                _deDal.Dispose();
            }
        }

        /// <summary>
        /// Assigns a new CCntFltrDataAccessLayer and returns whatever its Init reports for dbPath.
        /// </summary>
        public bool Init(string dbPath)
        {
            _deDal = new CCntFltrDataAccessLayer();

            return _deDal.Init(dbPath);
        }


        /// <summary>
        /// Inserts the rule only when no stored rule has the same DisplayName ignoring case. If one
        /// exists, nothing is written and the method still returns true; false means an exception
        /// was thrown and logged.
        /// </summary>
        public virtual bool AddRule(DecompressionEngine deRule)
        {
            _log.Info(">> AddRule(Rule Name: [{0}])",deRule.DisplayName);
            
            bool success = true;
            try
            {
                _deDal.Open();
                var repDE = _deDal.GetRepositoryFor<DecompressionEngine>();


                // ToLowerInvariant on both sides makes the match case-insensitive, so "Zip Rule"
                // finds a stored "zip rule". With several matches, only the first is used.
                var entry = (from x in repDE
                             where x.DisplayName.ToLowerInvariant().Equals(deRule.DisplayName.ToLowerInvariant())
                             select x).FirstOrDefault();

                
                if (entry == null)
                {
                    // The log file and move-to folder paths pass through CHelper before insert,
                    // and the passed-in object itself receives the returned values.
                    deRule.LogFile = CHelper.VerifyFilePath(deRule.LogFile, "DecompressionEngine");
                    deRule.MoveToFolder = CHelper.VerifyFolderPath(deRule.MoveToFolder);

                    repDE.Insert(deRule);

                    
                    _deDal.Commit();
                }

            }
            catch (Exception ex)
            {
                _log.Error("Failed to update database. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}",ex.ToString());
                success = false;
            }
            finally
            {
                // Runs on success and failure alike, so the layer is closed even when Open or the
                // query threw.
                _deDal.Close();
            }

            _log.Info("<< AddRule({0})",success.ToString());

            return success;
        }

       

        /// <summary>
        /// Copies the editable settings of deRule onto the stored rule found by case-insensitive
        /// DisplayName. A missing rule leaves the database untouched and still returns true.
        /// </summary>
        public virtual bool UpdateRule(DecompressionEngine deRule)
        {
            _log.Info(">> UpdateRule(Rule Name: [{0}])",deRule.DisplayName);
            
            bool success = true; 
            try
            {
                _deDal.Open();
                var repDE = _deDal.GetRepositoryFor<DecompressionEngine>();


                var entry = (from x in repDE
                             where x.DisplayName.ToLowerInvariant().Equals(deRule.DisplayName.ToLowerInvariant())
                             select x).FirstOrDefault();

                
                
                if (entry != null)
                {
                    // The stored object is changed in place, so it keeps its own ID; the ID of
                    // deRule is not copied. Writing DisplayName back can only change its letter
                    // case, since the match ignored case.
                    DecompressionEngine onDisk = entry;
                    onDisk.ActionType = deRule.ActionType;
                    onDisk.AutoSanitize = deRule.AutoSanitize;
                    onDisk.Block = deRule.Block;
                    onDisk.DisplayName = deRule.DisplayName;
                    onDisk.Enabled = deRule.Enabled;
                    onDisk.EnableExclusions = deRule.EnableExclusions;
                    onDisk.Log = deRule.Log;
                    // Paths pass through the same CHelper calls as in AddRule, so inserted and
                    // updated rules store paths the same way.
                    onDisk.LogFile = CHelper.VerifyFilePath(deRule.LogFile, "DecompressionEngine");
                    onDisk.MaxArchiveSize = deRule.MaxArchiveSize;
                    onDisk.MaxCompressFiles = deRule.MaxCompressFiles;
                    onDisk.MaxRecursion = deRule.MaxRecursion;
                    onDisk.MoveToFolder = CHelper.VerifyFolderPath(deRule.MoveToFolder);
                    onDisk.NotifyManager = deRule.NotifyManager;
                    onDisk.NotifyUser = deRule.NotifyUser;

                    repDE.Update(onDisk);
                    _deDal.Commit();
                }

            }
            catch (Exception ex)
            {
                _log.Error("Failed to update database. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}",ex.ToString());
                
                
                success = false;
            }
            finally
            {
                _deDal.Close();
    
            }

            _log.Info("<< UpdateRule({0})",success.ToString());

            return success;
        }

        /// <summary>
        /// Deletes the first stored rule whose DisplayName matches ignoring case; only the
        /// DisplayName of deRule is used. This method does not touch the rule's exclusion rows, and
        /// a missing rule still returns true.
        /// </summary>
        public virtual bool DeleteRule(DecompressionEngine deRule)
        {
            _log.Info(">> DeleteRule(Rule Name: [{0}])",deRule.DisplayName);
            
            bool success = true;
            
            try
            {
                _deDal.Open();
                var repDE = _deDal.GetRepositoryFor<DecompressionEngine>();

                var entry = (from x in repDE
                             where x.DisplayName.ToLowerInvariant().Equals(deRule.DisplayName.ToLowerInvariant())
                             select x).FirstOrDefault();

                

                
                if (entry != null)
                {                    
                    repDE.Delete(entry);
                    _deDal.Commit();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to update database. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}",ex.ToString());

            
                success = false;
            }
            finally
            {
                _deDal.Close();
                
                
            }

            _log.Info("<< DeleteRule({0})",success.ToString());

            return success;
        }

        /// <summary>
        /// Wraps one exclusion in a list, so the single and batch cases share one code path.
        /// </summary>
        public virtual bool AddExclusion(DEExclusion deExclusion)
        {
            var exclusions = new List<DEExclusion>();
            exclusions.Add(deExclusion);
            
            return AddExclusion(exclusions);

        }
        /// <summary>
        /// For each exclusion, finds its parent rule by RuleDisplayName and inserts the exclusion
        /// unless that rule already has an entry with the same Entry text ignoring case. Exclusions
        /// that name an unknown rule are skipped silently and do not make the result false.
        /// </summary>
        public virtual bool AddExclusion(List<DEExclusion> deExclusions)
        {
            _log.Info(">> AddExclusion(No of Exclusions: {0})",deExclusions.Count);
            
            bool success = true;
            try
            {
                _deDal.Open();
                var repDE = _deDal.GetRepositoryFor<DecompressionEngine>();

                foreach (DEExclusion exclusion in deExclusions)
                {
                
                    var existingEntry = (from x in repDE
                                     where x.DisplayName.ToLowerInvariant().Equals(exclusion.RuleDisplayName.ToLowerInvariant())
                                     select x).FirstOrDefault();
                
                    if (existingEntry != null)
                    {
                        var repDEEx = _deDal.GetRepositoryFor<DEExclusion>();
                        // Duplicates are judged per rule: the same Entry under two different rules
                        // is allowed, because both ParentID and Entry must match.
                        var ex = (from x in repDEEx
                                  where (x.ParentID.ToLowerInvariant().Equals(existingEntry.ID.ToLowerInvariant()))
                                  && (x.Entry.ToLowerInvariant().Equals(exclusion.Entry.ToLowerInvariant()))
                                  select x
                        ).FirstOrDefault();
                        
                        if (ex == null)
                        {
                            // ParentID is set on the caller's object before insert.
                            // GetDecompressionEngineExclusions and DeleteExclusion search by this
                            // link.
                            exclusion.ParentID = existingEntry.ID;
                            repDEEx.Insert(exclusion);
                            // Each insert is committed on its own, so if a later exclusion throws,
                            // the earlier inserts have already been committed while the method
                            // returns false.
                            _deDal.Commit();
                        }
                        
                    }
                    
                }

            }
            catch (Exception ex)
            {
                _log.Error("Failed to update database. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());

               
                success = false;
            }
            finally
            {
                _deDal.Close();
                
                
            }

            _log.Info("<< AddExclusion({0})",success.ToString());

            return success;
        }

        /// <summary>
        /// Wraps one exclusion in a list for the batch overload.
        /// </summary>
        public virtual bool DeleteExclusion(DEExclusion deExclusion)
        {
            var exclusions = new List<DEExclusion>();
            exclusions.Add(deExclusion);

            return DeleteExclusion(exclusions);
        }
       
        /// <summary>
        /// Deletes each exclusion found under its parent rule by case-insensitive Entry, skipping
        /// those whose rule or entry is not found. Deletions are committed in batches of ten.
        /// </summary>
        public virtual bool DeleteExclusion(List<DEExclusion> deExclusions)
        {
            _log.Info(">> DeleteExclusion(No of Exclusions: {0})",deExclusions.Count);
            
            bool success = true;
            try
            {
                _deDal.Open();
                var repDE = _deDal.GetRepositoryFor<DecompressionEngine>();
                
                // Counts actual deletions only, not input items, so skipped exclusions do not move
                // the batch boundary.
                int i = 0;
                foreach (DEExclusion exclusion in deExclusions)
                {
                
                    var existingEntry = (from x in repDE
                                     where x.DisplayName.ToLowerInvariant().Equals(exclusion.RuleDisplayName.ToLowerInvariant())
                                     select x).FirstOrDefault();
                
                   
                   
                    if (existingEntry != null)
                    {
                    
                       var repDEEx = _deDal.GetRepositoryFor<DEExclusion>();
                       var ex = (from x in repDEEx
                                 where (x.ParentID.ToLowerInvariant().Equals(existingEntry.ID.ToLowerInvariant()))
                                 && (x.Entry.ToLowerInvariant().Equals(exclusion.Entry.ToLowerInvariant()))
                                 select x
                        ).FirstOrDefault();
                    
                    if (ex != null)
                    {
                        repDEEx.Delete(ex);
                       
                        // Increment first, then test: with 23 deletions, this commits after the
                        // 10th and the 20th.
                        if (++i % 10 == 0)
                        {
                            _deDal.Commit();
                        }
                    }
                    
                    
                }
                }

                // Commits the remainder. For 23 deletions, 23 % 10 is 3, so the last three are
                // committed here. For exactly 20 deletions, or for zero, nothing is left and no
                // extra commit is made.
                if (i % 10 != 0)
                {
                    _deDal.Commit();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to update database. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());

                
                success = false;
            }
            finally
            {
                _deDal.Close();
                
                
            }

            _log.Info("<< DeleteExclusion({0})",success.ToString());

            return success;
        }

        /// <summary>
        /// Inserts the rule when no stored DisplayName matches ignoring case; otherwise it
        /// overwrites the stored rule's settings the way UpdateRule does. Unlike AddRule, an
        /// existing rule is updated rather than left alone.
        /// </summary>
        public bool AddOrUpdateWholeRule(DecompressionEngine deRule)
        {
            _log.Info(">> AddOrUpdateWholeRule(Rule Name [{0}])",deRule.DisplayName);
            bool success = true;

            try
            {
                _deDal.Open();
                var repDE = _deDal.GetRepositoryFor<DecompressionEngine>();

                var dbDEOnJet = (from x in repDE
                                 where x.DisplayName.ToLowerInvariant().Equals(deRule.DisplayName.ToLowerInvariant())
                                 select x).FirstOrDefault();

                if (dbDEOnJet == null)
                {
                    deRule.LogFile = CHelper.VerifyFilePath(deRule.LogFile, "DecompressionEngine");
                    deRule.MoveToFolder = CHelper.VerifyFolderPath(deRule.MoveToFolder);

                    repDE.Insert(deRule);
                }
                else
                {
                    DecompressionEngine onJet = dbDEOnJet;
                    onJet.ActionType = deRule.ActionType;
                    onJet.AutoSanitize = deRule.AutoSanitize;
                    onJet.Block = deRule.Block;
                    onJet.DisplayName = deRule.DisplayName;
                    onJet.Enabled = deRule.Enabled;
                    onJet.EnableExclusions = deRule.EnableExclusions;
                    onJet.Log = deRule.Log;
                    onJet.LogFile = CHelper.VerifyFilePath(deRule.LogFile, "DecompressionEngine");
                    onJet.MaxArchiveSize = deRule.MaxArchiveSize;
                    onJet.MaxCompressFiles = deRule.MaxCompressFiles;
                    onJet.MaxRecursion = deRule.MaxRecursion;
                    onJet.MoveToFolder = CHelper.VerifyFolderPath(deRule.MoveToFolder);
                    onJet.NotifyManager = deRule.NotifyManager;
                    onJet.NotifyUser = deRule.NotifyUser;

                    repDE.Update(onJet);
                }

                // A single commit covers whichever branch ran.
                _deDal.Commit();

                

            }
            catch (Exception ex)
            {
                _log.Error("Error Message: {0}",ex.Message);
                _log.Error("Full Details: {0}",ex);

                success = false;
            }
            finally
            {
                _deDal.Close();
                
                
            }

            _log.Info("<< AddOrUpdateWholeRule(Success [{0}])",success.ToString());
            return success;
        }
        
        
        /// <summary>
        /// Returns the first rule on the requested page of all rules ordered by DisplayName. The
        /// result is a new object holding copied settings but no ID.
        /// </summary>
        public DecompressionEngine GetDecompressionEngineRule(int pageNumber, int pageSize)
        {
            _log.Info(">> GetDecompressionEngineRule(Page Number [{0}] Page Size [{1}] )",pageNumber,pageSize);

            // Returned unchanged if anything below throws, including when the page lies past the
            // last rule, so callers get a blank rule rather than null.
            DecompressionEngine deRule = new DecompressionEngine();

            try
            {
                _deDal.Open();
                var repDE = _deDal.GetRepositoryFor<DecompressionEngine>();

                // The projection builds new objects, so changing the returned rule does not change
                // the stored one. Paths are passed through CHelper on the way out as well.
                var mailbox =
                    from x in repDE
                    orderby x.DisplayName
                    select new DecompressionEngine
                               {
                                   ActionType = x.ActionType,
                                   AutoSanitize = x.AutoSanitize,
                                   Block = x.Block,
                                   DisplayName = x.DisplayName,
                                   Enabled = x.Enabled,
                                   EnableExclusions = x.EnableExclusions,
                                   Log = x.Log,
                                   LogFile = CHelper.VerifyFilePath(x.LogFile, "DecompressionEngine"),
                                   MaxArchiveSize = x.MaxArchiveSize,
                                   MaxCompressFiles = x.MaxCompressFiles,
                                   MaxRecursion = x.MaxRecursion,
                                   MoveToFolder = CHelper.VerifyFolderPath(x.MoveToFolder),
                                   NotifyManager = x.NotifyManager,
                                   NotifyUser = x.NotifyUser

                               };
                // All rules are loaded first, then the first pageNumber * pageSize are kept. For
                // example, pageNumber 2 and pageSize 5 keep ten rules, RemoveRange drops the first
                // five, and list[0] is the sixth rule. With SearchCriteria.ByRowNumber as
                // pageSize, pageNumber 3 returns the third rule.
                var list = mailbox.ToList().Take(pageNumber * pageSize).ToList();
                // Page numbers start at 1, and for pageNumber 1 nothing is removed. A pageNumber
                // of 0 with a positive pageSize gives a negative count, which RemoveRange rejects
                // with an exception that the catch below logs.
                list.RemoveRange(0, (pageNumber - 1) * pageSize);

                // Only the first rule of the page is returned. If fewer rules exist than the page
                // start, the list is empty and indexing throws into the catch.
                deRule = list[0];
                


            }
            catch (Exception ex)
            {
                _log.Error("Failed to search for rules. Error Message: " + ex.Message);
                _log.Error("Full Details: {0}",ex);
            }
            finally
            {
                _deDal.Close();
                
                
            }

            _log.Info("<< GetDecompressionEngineRule(Returning Rule [{0}])",deRule.DisplayName);

            return deRule;
        }

        /// <summary>
        /// Returns the total number of stored rules. An exception is logged and gives 0, the same
        /// value as an empty table. With ByRowNumber as the page size, valid page numbers for
        /// GetDecompressionEngineRule run from 1 to this count.
        /// </summary>
        public int GetNumberOfDecompressionEngineRules()
        {
            _log.Info(">> GetNumberOfDecompressionEngineRules");

            int count = 0;
            try
            {
                _deDal.Open();
                var repDE = _deDal.GetRepositoryFor<DecompressionEngine>();
                count = repDE.Count();
            }
            catch (Exception ex)
            {
                _log.Error("Error while retrieving Decompression Engine total. Error Message: {0}", ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
            }
            finally
            {
                _deDal.Close();

                
            }

            _log.Info("Decompresion Count [{0}]", count);
            _log.Info("<< GetNumberOfDecompressionEngineRules");

            return count;

        }

        /// <summary>
        /// Returns the exclusions of the rule whose DisplayName matches ruleDisplayName ignoring
        /// case. The list is empty if the rule is missing or an exception occurs.
        /// </summary>
        public List<DEExclusion> GetDecompressionEngineExclusions(string ruleDisplayName)
        {
            var list = new List<DEExclusion>();

            _log.Info(">> GetDecompressionEngineExclusions (Rule Name: {0})",ruleDisplayName);

            try
            {
                _deDal.Open();
                var repDE = _deDal.GetRepositoryFor<DecompressionEngine>();

                var deRule = (from x in repDE
                              where x.DisplayName.ToLowerInvariant().Equals(ruleDisplayName.ToLowerInvariant())
                              select x).FirstOrDefault();

                if (deRule != null)
                {
                    var repExclusion = _deDal.GetRepositoryFor<DEExclusion>();
                    // Exclusions are linked by ParentID, the same value AddExclusion copies from
                    // the rule's ID.
                    var exclusions = from x in repExclusion
                                     where (x.ParentID.ToLowerInvariant().Equals(deRule.ID.ToLowerInvariant()))
                                     select x;
                    if (exclusions != null)
                    {
                        list = exclusions.ToList();
                        // Each result is rebuilt with only Entry and RuleDisplayName set, and the
                        // name keeps the caller's casing rather than the stored one; ParentID and
                        // the other fields stay at their defaults. These results can be passed
                        // back to DeleteExclusion, which looks exclusions up by those two fields.
                        list = list.Select(x => new DEExclusion
                                                    {
                                                        Entry = x.Entry,
                                                        RuleDisplayName = ruleDisplayName
                                                    }).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error while retrieving Decompression Engine Exclusions. Error Message: {0}", ex.Message);
                _log.Error("Full Details: {0}", ex.ToString());
            }
            finally
            {
                _deDal.Close();
                
                
            }

            _log.Info("Decompresion Exclusion Count [{0}]", list.Count);
            _log.Info("<< GetDecompressionEngineExclusions");

            return list;
        }
       
    }
}
