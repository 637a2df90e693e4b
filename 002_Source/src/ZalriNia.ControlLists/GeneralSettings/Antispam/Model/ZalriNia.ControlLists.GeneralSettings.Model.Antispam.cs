/*
 * Maps the Antispam settings type to the plugingroups table for FluentNHibernate: ID goes to the
 * unique, non-null id column, assigned by the application, and IsEnabled goes to the non-null
 * enabled column.
 */
using System;
using FluentNHibernate.Mapping;
using MEC.Configuration.Base;
using MEC.Configuration.Base.GeneralSettings;

namespace ZalriNia.ControlLists.GeneralSettings.Antispam.Model
{
    public class AntispamMap : ClassMap<MEC.Configuration.Base.GeneralSettings.Antispam>
    {
        public AntispamMap()
        {
            Table("plugingroups");
            Id(x => x.ID)
                .Column("id")
                .Unique()
                .Not.Nullable()
                .GeneratedBy.Assigned();
            Map(x => x.IsEnabled).Column("enabled").Not.Nullable();                                                        
        }
    }
}
