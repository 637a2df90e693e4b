/*
 * Variant of the SMTP user handler whose Add and Delete do not touch the local repository but hand
 * the users to CMultiNodeHandler.AddEntry, tagged with Module.SMTPUser and the matching
 * MultiNodeAction. The single-user overloads wrap the user in a one-item list and reuse the list
 * overloads, so both paths log and report alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ZalriNia.Logger;
using MEC.Configuration.Base;

namespace ZalriNia.ControlLists.SmtpUser
{
    public class CSmtpUser_Multi_DBHandler : CSmtpUser_DBHandler
    {
        /// <summary>
        /// Its own static logger under a separate name, so entries from this class can be told
        /// apart from the base handler's.
        /// </summary>
        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.SmtpUser.MultiDBHandler");

        public override bool Add(MEC.Configuration.Base.SmtpUser user)
        {
            List<MEC.Configuration.Base.SmtpUser> list = new List<MEC.Configuration.Base.SmtpUser>();
            list.Add(user);
            return Add(list);
        }
        /// <summary>
        /// Returns exactly what AddEntry reports; a null list throws on list.Count before anything
        /// is queued.
        /// </summary>
        public override bool Add(List<MEC.Configuration.Base.SmtpUser> list)
        {
            _log.Info(">> Add (List Size [{0}])", list.Count);
            bool success = true;
            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(list, Module.SMTPUser, MultiNodeAction.Add))
            {
                _log.Info("Adding to transfers db...SUCCESS");
            }
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                success = false;
            }
            _log.Info("<< Add (Success: [{0}])", success);
            return success;
        }
        public override bool Delete(MEC.Configuration.Base.SmtpUser user)
        {
            List<MEC.Configuration.Base.SmtpUser> list = new List<MEC.Configuration.Base.SmtpUser>();
            list.Add(user);
            return Delete(list);
        }
        /// <summary>
        /// Same flow as Add but queues the users with MultiNodeAction.Delete; the log text is
        /// shared with Add.
        /// </summary>
        public override bool Delete(List<MEC.Configuration.Base.SmtpUser> list)
        {
            _log.Info(">> Delete(List Size [{0}]", list.Count);
            bool success = true;
            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(list, Module.SMTPUser, MultiNodeAction.Delete))
            {
                _log.Info("Adding to transfers db...SUCCESS");
            }
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                success = false;
            }
            _log.Info("<< Delete (Success: [{0}])", success);
            return success;
        }
    }
}
