/*
 * Maps Email to table PWLBL_Emails, with a database-generated identity key and a required address
 * of at most 200 characters.
 */
using System;
using FluentNHibernate.Mapping;
using MEC.Configuration.Base.ControlLists;

namespace ZalriNia.ControlLists.Personal.Model
{
  public class EmailMap : ClassMap<Email>
  {
    public EmailMap()
    {
      this.Table("PWLBL_Emails");

      this.Id(x => x.EmailID).Column("EmailId").Unique().Not.Nullable().GeneratedBy.Identity();

      this.Map(x => x.EmailAddress).Column("EmailAddress").Not.Nullable().Length(200);
    }
  }
}
