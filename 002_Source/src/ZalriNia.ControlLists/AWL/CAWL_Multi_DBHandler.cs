/*
 * Applies auto-whitelist changes to the local database through the base handler and, only when
 * that step succeeds, records the same change as an AutoWhitelist entry through
 * CMultiNodeHandler.AddEntry. AddOrUpdate records its list in batches of Cfg.BatchSize, with one
 * entry per batch. Delete records the whole list as one Delete entry. Update records the three
 * settings as one Update entry. Each method returns true only when both the local change and the
 * recording succeed. When the local change fails, nothing is recorded.
 */
using System.Collections.Generic;
using System.Linq;
using MEC.Configuration.Base;
using MEC.Configuration.Base.ControlLists;
using ZalriNia.Logger;

namespace ZalriNia.ControlLists.AWL
{
    /// <summary>
    /// The auto-whitelist of a multi-node setup: each change is made locally and recorded for the other nodes.
    /// </summary>
    public class CAWL_Multi_DBHandler : CAWL_DBHandler
    {
        static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.AutoWhitelist.MultiDBHandler");

        public override bool AddOrUpdate(List<AutoWhitelist> awls)
        {
            _log.Info(">> AddOrUpdate (List Size [{0}])", awls.Count);

            bool success = true;

            _log.Info("Adding to local db...");

            // The recording depends on the local write, so a list that could not be stored locally
            // is never handed on.
            if (base.AddOrUpdate(awls))
            {
                _log.Info("Adding to local db...SUCCESS");

                // write a record to transfers db (Replication)
                _log.Info("Adding to transfers db...");

                // Process the items in batches
                for (int i = 0; i < awls.Count; i += Cfg.BatchSize)
                {
                    // Each batch becomes its own contract object, so every recorded entry carries
                    // at most Cfg.BatchSize items.
                    AWContract CObject = new AWContract();
                    // With 250 items and a BatchSize of 100, the loop takes items 0–99, 100–199
                    // and 200–249; Take returns the shorter remainder for the last batch. An empty
                    // list runs no batch and leaves success true.
                    CObject.AllAutoWhitelist = awls.Skip(i).Take(Cfg.BatchSize).ToList();
                    // The &= keeps a failure once it happens, but the loop does not stop, so the
                    // later batches are still recorded after one fails.
                    success &= CMultiNodeHandler.AddEntry(CObject, Module.AutoWhitelist, MultiNodeAction.Add);
                }

                if (success)
                {
                    _log.Info("Adding to transfers db...SUCCESS");
                }
                else
                {
                    _log.Error("Adding to transfers db...FAILED");
                }
            }
            else
            {
                _log.Error("Updating local db...FAILED");
                // The transfer recording is skipped here, so the caller sees false even though
                // nothing was handed on.
                success = false;
            }

            _log.Info("<< AddOrUpdate (Success: [{0}])", success);
            return success;
        }

        public override bool Delete(List<AutoWhitelist> awls)
        {
            _log.Info(">> Delete(List Size [{0}]", awls.Count);

            bool success = true;

            _log.Info("Deleting from local db...");

            if (base.Delete(awls))
            {
                _log.Info("Deleting from local db...SUCCESS");

                // write a record to transfers db (Replication)
                _log.Info("Adding to transfers db...");

                AWContract CObject = new AWContract();
                CObject.AllAutoWhitelist = awls;
                // Unlike AddOrUpdate, the whole list goes into a single entry with no batching.
                success = CMultiNodeHandler.AddEntry(CObject, Module.AutoWhitelist, MultiNodeAction.Delete);

                if (success)
                {
                    _log.Info("Adding to transfers db...SUCCESS");
                }
                else
                {
                    _log.Error("Adding to transfers db...FAILED");
                }
            }
            else
            {
                _log.Info("Deleting from local db...FAILED");
                success = false;
            }

            _log.Info("<< Delete (Success: [{0}])", success);
            return success;
        }

        public override bool Update(bool isAutoWhitelistEnabled, bool isAutoWhitelistAutoPopulated, int maxEntries)
        {
            _log.Info(">> Update (isAutoWhitelistEnabled [{0}] isAutoWhitelistAutoPopulated [{1}] maxEntries [{2}])",
                      isAutoWhitelistEnabled, isAutoWhitelistAutoPopulated, maxEntries);

            // When the base update fails, success stays false and no Update entry is recorded.
            bool success = base.Update(isAutoWhitelistEnabled, isAutoWhitelistAutoPopulated, maxEntries);

            if (success)
            {
                // write a record to transfers db (Replication)
                _log.Info("Adding to transfers db...");

                AWContract CObject = new AWContract();
                CObject.IsAutoWhitelistEnabled = isAutoWhitelistEnabled;
                CObject.IsAutoWhitelistAutoPopulated = isAutoWhitelistAutoPopulated;
                CObject.MaxNumberOfEntries = maxEntries;
                success = CMultiNodeHandler.AddEntry(CObject, Module.AutoWhitelist, MultiNodeAction.Update);

                if (success)
                {
                    _log.Info("Adding to transfers db...SUCCESS");
                }
                else
                {
                    _log.Error("Adding to transfers db...FAILED");
                }
            }

            _log.Info("<< Update (Success: [{0}])", success);
            return success;
        }
    }
}
