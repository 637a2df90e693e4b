/*
 * Mirrors every global whitelist write to other nodes: each AddOrUpdate, Update or Delete first
 * runs against the local database through the base handler, and only on local success builds a
 * GWContract that CMultiNodeHandler.AddEntry queues for the remote locations. Reads, Init and
 * cleanup are inherited unchanged. A write returns true only when the local change and every
 * queued contract succeed, so false can mean the local data changed but the transfer failed.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;

using ZalriNia.ControlLists.Common;
using ZalriNia.Logger;

using MEC.Configuration.Base;
using MEC.Configuration.Base.ControlLists;

namespace ZalriNia.ControlLists.GWL
{
    [ClassInterface( ClassInterfaceType.None )]
    [ComVisible( true )]
    [Guid( "DA4D3A98-88EC-45EC-A003-ABF1060696E8" )]
    public class CGWL_Multi_DBHandler : CGWL_DBHandler
    {		
        /// <summary>
        /// Separate logger so multi-node messages go under their own category; it hides the base
        /// class's private logger.
        /// </summary>
        static ILoggerEx _log = LogManager.GetLogger( "ZalriNia.ControlLists.GlobalWhitelist.MultiDBHandler" );

        /// <summary>
        /// Wraps the single entry and calls this class's list override, so one entry also reaches
        /// the transfer step.
        /// </summary>
        public override bool AddOrUpdate(GlobalWhitelist gwlEntry)
        {
            List<GlobalWhitelist> listEntries = new List<GlobalWhitelist>();

            listEntries.Add(gwlEntry);

            return AddOrUpdate(listEntries);
        }

        public override bool AddOrUpdate(List<GlobalWhitelist> gwlEntries)
        {
            _log.Info(">> AddOrUpdate (List Size [{0}])", gwlEntries.Count);

            bool bSuccess = true;
            _log.Info("Adding to local db...");
            // Remote locations are only updated after the local write reports success; on local
            // failure nothing is queued.
            if (base.AddOrUpdate(gwlEntries))
            {
                _log.Info("Adding to local db...SUCCESS");

                #region Updating Remote Locations

                _log.Info("Adding to transfers db...");

                // Sends the entries in chunks of Cfg.BatchSize, one contract each. For example, if
                // BatchSize were 1000, 2,500 entries give batches of 1000, 1000 and 500. Each sent
                // batch is removed from the list, so the caller's list is empty afterwards.
                while (gwlEntries.Count > 0)
                {
                    var batch = gwlEntries.Take(Cfg.BatchSize).ToList();

                    GWContract contract = new GWContract();
                    contract.AllGlobalWhitelist = batch;
                    // The &= keeps going after a failed batch, so later batches are still queued
                    // but the overall result stays false.
                    bSuccess &= CMultiNodeHandler.AddEntry(contract, Module.GlobalWhitelist, MultiNodeAction.Insert);

                    //Remove the sent batch from the list
                    gwlEntries.RemoveAll(x => batch.Contains(x));
                }

                if (bSuccess)
                {
                    _log.Info("Adding to transfers db...SUCCESS");
                }
                else
                {
                    _log.Error("Adding to transfers db...FAILED");
                }

                #endregion Updating Remote Locations
            }
            else
            {
                _log.Error("Updating local db...FAILED");
                bSuccess = false;
            }

            _log.Info("<< AddOrUpdate (Success: [{0}])", bSuccess);

            return bSuccess;
        }

        /// <summary>
        /// To update isGlobalWhitelisting in remote location
        /// </summary>
        /// <param name="isGlobalWhitelistEnabled">true/false</param>
        /// <returns>Returns true on success, otherwise false</returns>
        public override bool Update(bool isGlobalWhitelistEnabled)
        {
            // The local flag is written first; the entry log below is only reached when that
            // succeeds.
            if (!base.Update(isGlobalWhitelistEnabled))
            {
                _log.Error("Updating local db...FAILED");
                return false;
            }

            _log.Info(">> Update (isGlobalWhitelistEnabled [{0}])", isGlobalWhitelistEnabled);

            bool bSuccess = true;
            
            _log.Info("Adding to transfers db...");

            GWContract contract = new GWContract();

            contract.IsGlobalWhitelistEnabled = isGlobalWhitelistEnabled;

            // The contract carries only the enabled flag, with the Update action.
            if (CMultiNodeHandler.AddEntry(contract, Module.GlobalWhitelist, MultiNodeAction.Update))
            {
                _log.Info("Adding to transfers db...SUCCESS");
            }
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                bSuccess = false;
            }

            _log.Info("<< Update (Success: [{0}])", bSuccess);

            return bSuccess;
        }

        /// <summary>
        /// Delete the entry from global whitelist
        /// </summary>
        /// <param name="gwlEntry">entry to be deleted</param>
        /// <returns>Returns true on success, otherwise false</returns>
        public override bool Delete(GlobalWhitelist gwlEntry)
        {
            // Wraps the single entry and calls the list override below, so the deletion is also
            // queued for remote locations.
            List<GlobalWhitelist> listEntries = new List<GlobalWhitelist>();

            listEntries.Add(gwlEntry);

            return Delete(listEntries);
        }
        public override bool Delete(List<GlobalWhitelist> gwlEntries)
        {
            _log.Info(">> Delete(List Size [{0}]", gwlEntries.Count);

            bool bSuccess = true;
            _log.Info("Deleting from local db...");

            // Base Delete works on its own lower-cased copy, so this list is still as the caller
            // passed it.
            if (base.Delete(gwlEntries))
            {
                _log.Info("Deleting from local db...SUCCESS");

                #region Updating Remote Locations

                _log.Info("Adding to transfers db...");

                GWContract contract = new GWContract();

                // Unlike AddOrUpdate, the whole list goes in one contract without batching, in its
                // original letter case.
                contract.AllGlobalWhitelist = gwlEntries;

                if (CMultiNodeHandler.AddEntry(contract, Module.GlobalWhitelist, MultiNodeAction.Delete))
                {
                    _log.Info("Adding to transfers db...SUCCESS");
                }
                else
                {
                    _log.Error("Adding to transfers db...FAILED");
                    bSuccess = false;
                }

                #endregion Updating Remote Locations
            }
            else
            {
                _log.Info("Deleting from local db...FAILED");
                bSuccess = false;
            }

            _log.Info("<< Delete (Success: [{0}])", bSuccess);

            return bSuccess;
        }

    }
}
