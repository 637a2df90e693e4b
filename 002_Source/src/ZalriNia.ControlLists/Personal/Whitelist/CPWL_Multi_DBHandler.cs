/*
 * Applies personal whitelist changes to the local database through the base handler and, once that
 * succeeds, queues matching records for the transfers database through CMultiNodeHandler.AddEntry.
 * The Add, AddOrUpdate and Delete overloads funnel into the list-based AddOrUpdate or Delete.
 * Those split the entries into batches of Cfg.BatchSize, wrap each batch in a PWContract and queue
 * it with ADD or DELETE. Update sends only the enabled flag with UPDATE. Every method returns
 * false if either the local write or any queued batch fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MEC.Configuration.Base;
using MEC.Configuration.Base.ControlLists;
using MEC;
using MEC.TicketManager.Base;
using ZalriNia.Logger;
using User = MEC.Configuration.Base.ControlLists.User;


namespace ZalriNia.ControlLists.Personal.Whitelist
{
  public class CPWL_Multi_DBHandler : CPWL_DBHandler
  {
    private static ILoggerEx _log =
      LogManager.GetLogger("ZalriNia.ControlLists.PersonalWhitelist.MultiDBHandler");

    #region public methods

    //Adds to local db and adds corr. entry to transaction db
    public override bool Add(string user, string emailToWhitelist)
    {
      return AddOrUpdate(new PersonalWhitelist(emailToWhitelist, user));
    }

    //Adds to local db and adds corr. entry to transaction db
    public override bool Add(string user, string[] emailList, out int numWhitelisted)
    {
      // base.Add fills numWhitelisted, and the same entries then go through AddOrUpdate, which is
      // the step that queues them for the transfers db.
      base.Add(user, emailList, out numWhitelisted);

      var objectList = new List<PersonalWhitelist>();

      foreach (var s in emailList)
        objectList.Add(new PersonalWhitelist(s, user));

      return AddOrUpdate(objectList);
    }

    //Adds entry to local db and add corr. entry to transaction db
    public override bool AddOrUpdate(PersonalWhitelist pwlEntry)
    {
      List<PersonalWhitelist> lstWhitelist = new List<PersonalWhitelist>();
      lstWhitelist.Add(pwlEntry);
      return AddOrUpdate(lstWhitelist);
    }

    //Adds entry to local db and add corr. entry to transaction db
    public override bool AddOrUpdate(List<PersonalWhitelist> pwlEntries)
    {
      _log.Info(">> AddOrUpdate (List Size [{0}])", pwlEntries.Count);

      bool success = true;
      
      _log.Info("Adding to local db...");

      // The transfers db is touched only after the local write succeeds; if the local write fails,
      // false is returned and nothing is queued.
      if (base.AddOrUpdate(pwlEntries))
      {
        _log.Info("Adding to local db...SUCCESS");

        _log.Info("Adding to transfers db...");

        // Batches are removed from a copy, so the caller's list is left intact, unlike in the
        // list-based Delete, which empties its argument.
        List<PersonalWhitelist> copyEntries =
          new List<PersonalWhitelist>(pwlEntries);

        // Example: 250 entries with a BatchSize of 100 give batches of 100, 100 and 50, so
        // AddEntry is called three times; one failed batch makes the result false, but later
        // batches are still sent.
        while (copyEntries.Count > 0)
        {
          var batch = copyEntries.Take(Cfg.BatchSize).ToList();

          var mnForPersonalWhitelist = new PWContract();
          mnForPersonalWhitelist.AllPersonalWhitelist = batch;

          success &= CMultiNodeHandler.AddEntry(
                     mnForPersonalWhitelist, 
                      Module.PersonalWhitelist, MultiNodeAction.ADD);

            //remove added/updated ones
            copyEntries.RemoveAll(x => batch.Contains(x));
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

    //Enables/disables pwl and adds corr. entry to transactions db
    public override bool Update(bool isPersonalWhitelistEnabled)
    {
      // If the local flag change fails, the method returns before logging entry or queueing
      // anything.
      if (!base.Update(isPersonalWhitelistEnabled))
      {
        _log.Error("Updating local db...FAILED");
        return false;
      }
      _log.Info(">> Update (isPersonalWhitelistEnabled [{0}])",
          isPersonalWhitelistEnabled);

      bool success = true;
      
      _log.Info("Adding to transfers db...");

        // Only the enabled flag is set on this contract; no whitelist entries are attached for
        // UPDATE.
        var mnForPersonalWhitelist = new PWContract();
        mnForPersonalWhitelist.IsPersonalWhitelistEnabled = isPersonalWhitelistEnabled;

        if (CMultiNodeHandler.AddEntry(
                mnForPersonalWhitelist, Module.PersonalWhitelist, MultiNodeAction.UPDATE))
        {
          _log.Info("Adding to transfers db...SUCCESS");
        }
        else
        {
          _log.Error("Adding to transfers db...FAILED");
          success = false;
        }

      _log.Info("<< Update (Success: [{0}])", success);

      return success;
    }

    //Deletes entry from local db and adds corr. entry to transaction db
    public override bool Delete(string user)
    {
      // Deletes every address GetWhitelistedEmails returns for the user, going through the list
      // overload, so each address is removed locally and queued in batches.
      return Delete(user, GetWhitelistedEmails(user));
    }

    //Deletes entry from local db and adds corr. entry to transaction db
    public override bool Delete(string user, string email)
    {
      // The entry holds only the address and the Sid, with no database ids, so matching it to
      // stored rows is left to base.Delete and the transfers handler.
      return Delete(new PersonalWhitelist()
        {
          Id = new PersonalWhitelistId()
          {
            EmailId = new Email() {EmailAddress = email},
            UserId = new User() { Sid = user }
          }
        }
      );
    }

    public override bool Delete(string user, List<string> emailsToDelete)
    {
      List<PersonalWhitelist> lst = new List<PersonalWhitelist>();

      foreach (var email in emailsToDelete)
      {
        lst.Add(new PersonalWhitelist()
        {
          Id = new PersonalWhitelistId()
          {
            EmailId = new Email() { EmailAddress = email },
            UserId = new User() { Sid = user }
          }
        });
      }

      return Delete(lst);
    }

    public override bool Delete(PersonalWhitelist pwlEntry)
    {
      List<PersonalWhitelist> lstEntries = new List<PersonalWhitelist>();
      lstEntries.Add(pwlEntry);

      return Delete(lstEntries);
    }

    //Deletes entry from local db and adds corr. entries to transaction db
    public override bool Delete(List<PersonalWhitelist> pwlEntries)
    {
      _log.Info(">> Delete(List Size [{0}]", pwlEntries.Count);

      bool success = true;

      _log.Info("Deleting from local db...");

      if (base.Delete(pwlEntries))
      {
        _log.Info("Deleting from local db...SUCCESS");

        _log.Info("Adding to transfers db...");


        // Batches are removed from pwlEntries itself, so once the local delete has succeeded, the
        // caller's list is empty when this returns.
        while (pwlEntries.Count > 0)
        {
          var batch = pwlEntries.Take(Cfg.BatchSize).ToList();

          var mnForPersonalWhitelist = new PWContract();
          mnForPersonalWhitelist.AllPersonalWhitelist = batch;

          success &= CMultiNodeHandler.AddEntry(
                      mnForPersonalWhitelist,
                       Module.PersonalWhitelist, MultiNodeAction.DELETE);

          //remove txed emails
          pwlEntries.RemoveAll(x => batch.Contains(x));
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
        _log.Info("Deleting from local db...FAILED");
        success = false;
      }
    
      _log.Info("<< Delete (Success: [{0}])", success);

      return success;
    }

    #endregion public methods
  }
}
