/*
 * Maps AutoWhitelist onto the AutoWhiteList table. The Id is assigned by the database, and Email
 * (at most 255 characters), Count and TimeStamp are all non-null.
 */
using FluentNHibernate.Mapping;
using MEC.Configuration.Base.ControlLists;

namespace ZalriNia.ControlLists.AWL.Model
{
    public class AutoWhitelistMap : ClassMap<AutoWhitelist>
    {
        public AutoWhitelistMap()
        {
            Table("AutoWhiteList");

            Id(x => x.Id).Column("Id").Unique().Not.Nullable().GeneratedBy.Identity();
            Map(x => x.Email).Column("Email").Not.Nullable().Length(255);
            Map(x => x.Count).Column("Count").Not.Nullable();
            Map(x => x.TimeStamp).Column("TimeStamp").Not.Nullable();
        }
    }
}
