/*
 * Extends the personal blacklist handler so that each add, update and delete goes first to the
 * local database through the base class. Only if that succeeds is the change queued for other
 * nodes through CMultiNodeHandler under Module.PersonalBlacklist. The single-entry and per-user
 * overloads all lead into the list-based AddOrUpdate and Delete, which send the list in batches of
 * Cfg.BatchSize. The result is true only when the local write and every queued batch succeed.
 */
using System;
using System.Collections.Generic;
using ZalriNia.Logger;
using MEC;
using MEC.TicketManager.Base;
using MEC.Configuration.Base;
using MEC.Configuration.Base.ControlLists;
using System.Linq;
using User = MEC.Configuration.Base.ControlLists.User;

namespace ZalriNia.ControlLists.Personal.Blacklist
{
    public class CPBL_Multi_DBHandler : ControlLists.Personal.Blacklist.CPBL_DBHandler
    {
        private static ILoggerEx _log = LogManager.GetLogger("ZalriNia.ControlLists.PersonalBlacklist.MultiDBHandler");

        public override bool Add(string user, string emailToBlacklist)
        {
            return AddOrUpdate(new PersonalBlacklist(emailToBlacklist, user));
        }

        /// <summary>
        /// numBlacklisted comes from base.Add and its return value is ignored. The result comes
        /// from the overriding AddOrUpdate, which writes the list through base.AddOrUpdate and
        /// queues it.
        /// </summary>
        public override bool Add(string user, string[] emailList, out int numBlacklisted)
        {
            base.Add(user, emailList, out numBlacklisted);

            List<PersonalBlacklist> list = new List<PersonalBlacklist>();

            foreach (string email in emailList)
            {
                list.Add(new PersonalBlacklist(email, user));
            }

            return AddOrUpdate(list);
        }

        public override bool AddOrUpdate(PersonalBlacklist pblEntry)
        {
            List<PersonalBlacklist> list = new List<PersonalBlacklist>();

            list.Add(pblEntry);

            return AddOrUpdate(list);
        }

        public override bool AddOrUpdate(List<PersonalBlacklist> pblEntries)
        {
            _log.Info(">> AddOrUpdate (List Size [{0}])", pblEntries.Count);

            bool responseCode = true;
            _log.Info("Adding to local db...");
            if (base.AddOrUpdate(pblEntries))
            {
                _log.Info("Adding to local db...SUCCESS");
                _log.Info("Adding to transfers db...");
                while (pblEntries.Count > 0)
                {
                    // Batches are taken from the front; for example, 250 entries with a BatchSize
                    // of 100 go out as 100, 100 and 50.
                    var batch = pblEntries.Take(Cfg.BatchSize).ToList();
                    // &= records a failure but keeps sending the remaining batches.
                    responseCode &= CMultiNodeHandler.AddEntry(new PBContract { AllPersonalBlacklist = batch },
                       Module.PersonalBlacklist,
                       MultiNodeAction.Add);
                    // Removes the sent batch from the caller's own list, which is empty when the
                    // loop ends. The removal uses Contains equality, so any entry equal to one
                    // already sent goes with it.
                    pblEntries.RemoveAll(x => batch.Contains(x));
                }
                if (responseCode)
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
                responseCode = false;
            }
            _log.Info("<< AddOrUpdate (Success: [{0}])", responseCode);
            return responseCode;
        }

        public override bool Update(bool isPersonalBlocklistEnabled)
        {
            // The local update must succeed first. The queued contract carries only the enabled
            // flag.
            if (!base.Update(isPersonalBlocklistEnabled))
            {
                _log.Error("Updating local db...FAILED");
                return false;
            }
            _log.Info(">> Update (isPersonalBlocklistEnabled [{0}])", isPersonalBlocklistEnabled);
            bool responseCode = true;

            _log.Info("Adding to transfers db...");
            if (CMultiNodeHandler.AddEntry(new PBContract() { IsPersonalBlacklistEnabled = isPersonalBlocklistEnabled }, Module.PersonalBlacklist, MultiNodeAction.Update))
            {
                _log.Info("Adding to transfers db...SUCCESS");
            }
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                responseCode = false;
            }
            _log.Info("<< Update (Success: [{0}])", responseCode);
            return responseCode;
        }

        public override bool Delete(string user)
        {
            // Deletes every address the base class reports for this user through
            // GetBlacklistedEmails.
            return Delete(user, GetBlacklistedEmails(user));
        }

        public override bool Delete(string user, string email)
        {
            // Builds a key-only entry from the email address and the user Sid, with no other
            // fields set.
            return Delete(new PersonalBlacklist { Id = new PersonalBlacklistId { EmailId = new Email { EmailAddress = email }, UserId = new User { Sid = user } } });
        }

        public override bool Delete(string user, List<string> emailsToDelete)
        {
            List<PersonalBlacklist> plist = new List<PersonalBlacklist>();
            foreach (var email in emailsToDelete)
            {
                plist.Add(new PersonalBlacklist { Id = new PersonalBlacklistId { EmailId = new Email { EmailAddress = email }, UserId = new User { Sid = user } } });
            }

            return Delete(plist);
        }

        public override bool Delete(PersonalBlacklist pblEntry)
        {
            List<PersonalBlacklist> list = new List<PersonalBlacklist>();

            list.Add(pblEntry);

            return Delete(list);
        }

        public override bool Delete(List<PersonalBlacklist> pblEntries)
        {
            _log.Info(">> Delete(List Size [{0}]", pblEntries.Count);
            bool responseCode = true;
            _log.Info("Deleting from local db...");
            if (base.Delete(pblEntries))
            {
                _log.Info("Deleting from local db...SUCCESS");
                _log.Info("Adding to transfers db...");
                while (pblEntries.Count > 0)
                {
                    // Uses the same batching as AddOrUpdate with the Delete action, and it also
                    // empties the caller's list.
                    var batch = pblEntries.Take(Cfg.BatchSize).ToList();
                    responseCode &= CMultiNodeHandler.AddEntry(new PBContract { AllPersonalBlacklist = batch },
                       Module.PersonalBlacklist,
                       MultiNodeAction.Delete);

                    pblEntries.RemoveAll(x => batch.Contains(x));
                }
                if (responseCode)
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
                responseCode = false;
            }
            _log.Info("<< Delete (Success: [{0}])", responseCode);
            return responseCode;
        }
    }
}
