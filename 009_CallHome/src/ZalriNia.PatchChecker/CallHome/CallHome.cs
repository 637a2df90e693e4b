/*
 * Reports patch status to a remote endpoint through the checker's RemotingHelper, sending one
 * callHome per patch with a payload of the numeric status and the patch id joined by a pipe. For
 * failed and installed statuses it reads the list from GetPatches, reports only entries whose
 * matching called-home flag is still false, sets that flag, and writes the list back through
 * SetDeployedPatchDetails so those entries are skipped on later calls. A downloaded status is
 * reported once, for the PatchID passed in. Any exception is logged and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Schema;
using MEC.Configuration.Base;
using MEC;

namespace ZalriNia.PatchChecker
{
    public class CallHome
    {
        /// <summary>
        /// Statuses other than the three handled cases send nothing and save nothing; PatchID is
        /// read only for Downloaded.
        /// </summary>
        public static void CheckMakeCall(PatchStatus status, PatchChecker patchChecker, string PatchID = null)
        {
            try
            {
                List<PatchRelease> availablePatchDetails = patchChecker.GetPatches();
                // Set only when a flag changes, so the list is written back only if something was
                // actually reported.
                bool isUpdated = false;
                switch (status)
                {
                    case PatchStatus.Downloaded:
                        patchChecker._log.Info("Sending download call home >>>>>>>>>>>>");
                        // The patch list is neither consulted nor updated here; a null PatchID
                        // gives a payload that ends with the pipe.
                        patchChecker.RemotingHelper.callHome(MakeCallActions.Patch, string.Format("{0}|{1}", (int)status, PatchID));
                        patchChecker._log.Info("Sending download call home <<<<<<<<<<<<");
                        break;
                    case PatchStatus.BackedupFailed:
                        var failedPatchesToReport = availablePatchDetails
                                .Where(localPatchDetail => localPatchDetail.PatchStatus == status && !localPatchDetail.IsCalledHomeForFailed).ToList();
                        if (failedPatchesToReport.Count() > 0)
                        {
                            patchChecker._log.Info("Sending failed call home >>>>>>>>>>>>");
                            foreach (var l in failedPatchesToReport)
                            {
                                patchChecker.RemotingHelper.callHome(MakeCallActions.Patch, string.Format("{0}|{1}", (int)status, l.Id));
                                l.IsCalledHomeForFailed = true;
                                isUpdated = true;
                            }
                            patchChecker._log.Info("Sending failed call home <<<<<<<<<<<<");
                        }
                        break;
                    case PatchStatus.Installed:
                        var installedPatchesToReport = availablePatchDetails
                                .Where(localPatchDetail => localPatchDetail.PatchStatus == status && !localPatchDetail.IsCalledHomeForInstalled).ToList();
                        if (installedPatchesToReport.Count() > 0)
                        {
                            patchChecker._log.Info("Sending installed call home >>>>>>>>>>>>");
                            foreach (var l in installedPatchesToReport)
                            {
                                patchChecker.RemotingHelper.callHome(MakeCallActions.Patch, string.Format("{0}|{1}", (int)status, l.Id));
                                l.IsCalledHomeForInstalled = true;
                                isUpdated = true;
                            }
                            patchChecker._log.Info("Sending installed call home <<<<<<<<<<<<");
                        }
                        break;
                }
                // If callHome throws partway through a loop, this save is skipped, so flags
                // already set in memory are not persisted.
                if (isUpdated)
                {
                    patchChecker.SetDeployedPatchDetails(availablePatchDetails);
                }
            }
            catch (Exception ex)
            {
                patchChecker._log.Error("MakeCall - {0}", ex);
            }
        }
    }
}
