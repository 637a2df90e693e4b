/*
 * Fluent NHibernate mapping that stores SmtpUser in table usertable, with ID in column id and Mail
 * in column mail, both unique and non-null.
 */
using System;
using FluentNHibernate.Mapping;

using MEC.Configuration.Base;

namespace ZalriNia.ControlLists.SmtpUser.Model
{
    public class SmtpUserMap : ClassMap<MEC.Configuration.Base.SmtpUser>
    {
        public SmtpUserMap()
        {
            Table("usertable");
            // GeneratedBy.Assigned means the database makes no key, so callers must set ID before
            // inserting.
            Id(x => x.ID)
               .Unique()
               .Not.Nullable()
               .GeneratedBy.Assigned()
               .Column("id");
            Map(x => x.Mail)
               .Column("mail")
               .Unique()
               .Not.Nullable();
        }
    }
}
