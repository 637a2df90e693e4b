/*
 * Replaces the perimeter SMTP server writes of CPerSmtp_DBHandler by handing each request to
 * CMultiNodeHandler.AddEntry under Module.PerimeterSmtp, with no database session opened here.
 * Server lists travel inside a PSContract's PerimeterSmtpServers for ADD_OR_UPDATE and DELETE.
 * Update sends a PSContract carrying only the OnlySmtpServer flag, with the UPDATE action. Each
 * method logs AddEntry's outcome and returns it as its bool.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MEC.Configuration.Base;
using ZalriNia.Logger;

namespace ZalriNia.ControlLists.PerimeterSmtp
{
    public class CPerSmtp_Multi_DBHandler : CPerSmtp_DBHandler
    {
        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.PerSmtp.MultiDBHandler");

        #region Overrides

        public override bool AddOrUpdate(PerimeterSmtpServer perim)
        {
            List<PerimeterSmtpServer> oLst = new List<PerimeterSmtpServer>();
            oLst.Add(perim);
            // this.AddOrUpdate is virtual, so the single server goes through the list override
            // below as a batch of one.
            return this.AddOrUpdate(oLst);
        }

        public override bool AddOrUpdate(List<PerimeterSmtpServer> perims)
        {
            _log.Info(">> AddOrUpdate (List Size [{0}])", perims.Count);
            bool bRes = true;

            _log.Info("Adding to transfers db...");
            // Unlike the local domain handler, the list is wrapped in a PSContract, the same
            // payload type Update uses for its flag.
            if (CMultiNodeHandler.AddEntry(new PSContract { PerimeterSmtpServers = perims }, Module.PerimeterSmtp, MultiNodeAction.ADD_OR_UPDATE))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                bRes = false;
            }

            _log.Info("<< AddOrUpdate (Success: [{0}])", bRes);
            return bRes;
        }

        public override bool Update(bool isSpecifiedServer)
        {
            _log.Info(">> Update (isSpecifiedServer [{0}])", isSpecifiedServer);
            bool bRes = true;

            _log.Info("Adding to transfers db...");
            // Only OnlySmtpServer is set on the contract; PerimeterSmtpServers is left unset.
            if (CMultiNodeHandler.AddEntry(new PSContract { OnlySmtpServer = isSpecifiedServer }, Module.PerimeterSmtp, MultiNodeAction.UPDATE))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                bRes = false;
            }

            _log.Info("<< Update (Success: [{0}])", bRes);
            return bRes;
        }

        public override bool Delete(PerimeterSmtpServer perim)
        {
            List<PerimeterSmtpServer> oLst = new List<PerimeterSmtpServer>();
            oLst.Add(perim);
            return this.Delete(oLst);
        }

        public override bool Delete(List<PerimeterSmtpServer> perims)
        {
            _log.Info(">> Delete(List Size [{0}]", perims.Count);

            bool bRes = true;
            _log.Info("Adding to transfers db...");
            // Delete sends the same PSContract shape as AddOrUpdate; only the DELETE action tells
            // them apart.
            if (CMultiNodeHandler.AddEntry(new PSContract { PerimeterSmtpServers = perims }, Module.PerimeterSmtp, MultiNodeAction.DELETE))
                _log.Info("Adding to transfers db...SUCCESS");
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                bRes = false;
            }

            _log.Info("<< Delete (Success: [{0}])", bRes);
            return bRes;
        }

        #endregion
    }
}
