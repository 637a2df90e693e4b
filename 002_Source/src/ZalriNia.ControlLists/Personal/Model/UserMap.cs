/*
 * Maps User to PWLBL_Users with an identity key and a required Sid of up to 50 characters; its
 * UserEmails strings are kept in PWLBL_UserEmails, load eagerly with the user, and rows removed
 * from the collection are deleted.
 */
using System;
using FluentNHibernate.Mapping;
using MEC.Configuration.Base.ControlLists;

namespace ZalriNia.ControlLists.Personal.Model
{
  public class UserMap : ClassMap<User>
  {
    public UserMap()
    {
      this.Table("PWLBL_Users");

      this.Id(x => x.UserId).Column("UserId").Unique().Not.Nullable().GeneratedBy.Identity();

      this.Map(x => x.Sid).Column("Sid").Not.Nullable().Length(50);

      this.HasMany(x => x.UserEmails)
        .Table("PWLBL_UserEmails")
        .KeyColumn("UserEmailsID")
        .Element("UserEmail")
        .Not.LazyLoad()
        .Cascade.AllDeleteOrphan();

    }
  }
}
