/*
 * Overrides UpdateRule so that a virus scan rule change is only recorded as an Update entry of the
 * VirusScan module through CMultiNodeHandler.AddEntry, without touching the local database.
 * GetVirusScanRules still reads locally through the base class.
 */
using MEC.Configuration.Base;
using ZalriNia.Logger;

namespace ZalriNia.ControlLists.AntiVirus.VirusScan
{
    using VirusScan = MEC.Configuration.Base.AntiVirusRules.VirusScan;

    /// <summary>
    /// The virus scanning settings of a multi-node setup: a change is recorded for the master.
    /// </summary>
    public class CVS_Multi_DBHandler : CVS_DBHandler
    {
        private static readonly ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.AntiVirus.VirusScan.MultiDBHandler");

        public override bool UpdateRule(VirusScan vsRule)
        {
            _log.Info(">> UpdateRule()");

            bool success = true;

            _log.Info("Adding to transfers db...");
            // The return value follows this call alone; no local write is attempted.
            if (CMultiNodeHandler.AddEntry(vsRule, Module.VirusScan, MultiNodeAction.Update))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                success = false;
            }

            _log.Info("<< UpdateRule({0})", success.ToString());
            return success;
        }
    }
}
