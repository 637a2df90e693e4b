/*
 * Maps the GlobalWhitelist entity to the GlobalWhiteList table for Fluent NHibernate: a
 * database-generated identity key, a required email of up to 255 characters, a required type and
 * an optional description.
 */
using FluentNHibernate.Mapping;
using MEC.Configuration.Base.ControlLists;

namespace ZalriNia.ControlLists.GWL.Model
{
    class GlobalWhitelistMap : ClassMap<GlobalWhitelist>
    {
        public GlobalWhitelistMap()
        {
            Table("GlobalWhiteList");

            Id(x => x.Id).Column("Id").Unique().Not.Nullable().GeneratedBy.Identity();
            Map(x => x.Email).Column("Email").Not.Nullable().Length(255);
            Map(x => x.Type).Column("Type").Not.Nullable();
            Map(x => x.Description).Column("Description").Nullable();
        }
    }
}
