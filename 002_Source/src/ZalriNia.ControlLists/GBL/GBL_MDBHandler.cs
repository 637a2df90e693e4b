/*
 * Extends the single-database global blacklist handler so that each successful local change is
 * also recorded for replication to other nodes. Every operation first calls the base class to
 * change the local database. Only when that succeeds does it wrap the data in a GBContract and
 * pass it to CMultiNodeHandler.AddEntry with an Add, Update or Delete action. Single-entry
 * overloads wrap the entry in a one-item list and reuse the list versions, and the result is true
 * only when the local change and every replication record succeed.
 */
using MEC.Configuration.Base;
using MEC.Configuration.Base.ControlLists;
using ZalriNia.Logger;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ZalriNia.ControlLists.GBL
{
    /// <summary>
    /// Exposed to COM with a fixed Guid and no generated class interface, so COM clients bind
    /// through the interfaces it implements. Changing the Guid changes the identity those clients
    /// use.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("0981C89B-C6D1-44A3-8DF3-C78217834DE0")]
    public class CGBL_Multi_DBHandler : CGBL_DBHandler
    {
        /// <summary>
        /// One logger shared by all instances.
        /// </summary>
        static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.GlobalBlacklist.MultiDBHandler");

        public override bool AddOrUpdate(GlobalBlacklist gblEntry)
        {
            List<GlobalBlacklist> gblEntries = new List<GlobalBlacklist>();
            gblEntries.Add(gblEntry);
            return AddOrUpdate(gblEntries);
        }

        public override bool AddOrUpdate(List<GlobalBlacklist> gblEntries)
        {
            _log.Info(">> AddOrUpdate (List Size [{0}])", gblEntries.Count);

            bool success = true;

            _log.Info("Adding to local db...");

            // A failed local write skips replication entirely and returns false.
            if (base.AddOrUpdate(gblEntries))
            {
                _log.Info("Adding to local db...SUCCESS");

                // write a record to transfers db (Replication)
                _log.Info("Adding to transfers db...");

                // Process the items in batches
                while (gblEntries.Count > 0)
                {
                    // Entries are sent in batches of Cfg.BatchSize, and each sent batch is removed
                    // from gblEntries, so the caller's list is empty afterwards. Example: 250
                    // entries with BatchSize 100 give three AddEntry calls of 100, 100 and 50.
                    List<GlobalBlacklist> batch = gblEntries.Take(Cfg.BatchSize).ToList();

                    GBContract CObject = new GBContract();
                    CObject.AllGlobalBlacklist = batch;
                    // The &= keeps the result false after any failed batch, while later batches
                    // are still sent.
                    success &= CMultiNodeHandler.AddEntry(CObject, Module.GlobalBlacklist, MultiNodeAction.Add);

                    gblEntries.RemoveAll(x => batch.Contains(x));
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
                success = false;
            }

            _log.Info("<< AddOrUpdate (Success: [{0}])", success);
            return success;
        }

        public override bool Update(bool isGlobalBlocklistEnabled)
        {
            // When the local update fails, nothing is replicated and false is returned before the
            // entry log line is written.
            if (!base.Update(isGlobalBlocklistEnabled))
            {
                _log.Error("Updating local db...FAILED");
                return false;
            }

            _log.Info(">> Update (isGlobalWhitelistEnabled [{0}])", isGlobalBlocklistEnabled);

            bool success = true;

            // write a record to transfers db (Replication)
            _log.Info("Adding to transfers db...");

            GBContract CObject = new GBContract();
            CObject.IsGlobalBlacklistEnabled = isGlobalBlocklistEnabled;
            success = CMultiNodeHandler.AddEntry(CObject, Module.GlobalBlacklist, MultiNodeAction.Update);

            if (success)
            {
                _log.Info("Adding to transfers db...SUCCESS");
            }
            else
            {
                _log.Error("Adding to transfers db...FAILED");
            }

            _log.Info("<< Update (Success: [{0}])", success);
            return success;
        }

        public override bool Delete(GlobalBlacklist gblEntry)
        {
            List<GlobalBlacklist> gblEntries = new List<GlobalBlacklist>();
            gblEntries.Add(gblEntry);
            return Delete(gblEntries);
        }

        public override bool Delete(List<GlobalBlacklist> gblEntries)
        {
            _log.Info(">> Delete(List Size [{0}]", gblEntries.Count);

            bool success = true;

            _log.Info("Deleting from local db...");

            if (base.Delete(gblEntries))
            {
                _log.Info("Deleting from local db...SUCCESS");

                // write a record to transfers db (Replication)
                _log.Info("Adding to transfers db...");

                // Unlike AddOrUpdate, the whole list goes into one replication record without
                // batching, and the list is left unchanged.
                GBContract CObject = new GBContract();
                CObject.AllGlobalBlacklist = gblEntries;
                success = CMultiNodeHandler.AddEntry(CObject, Module.GlobalBlacklist, MultiNodeAction.Delete);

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
    }
}
