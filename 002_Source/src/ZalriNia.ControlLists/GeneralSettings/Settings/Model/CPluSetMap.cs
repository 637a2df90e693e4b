/*
 * Maps PluginGroup onto tb_plugingroups for CPluSet_DBHandler. It has a caller-assigned id and a
 * non-null enabled column, which receives -1 when a handler stores an incoming IsEnabled of 1.
 */
using System;
using FluentNHibernate.Mapping;
using MEC.Configuration.Base.GeneralSettings;

namespace ZalriNia.ControlLists.GeneralSettings.Settings.Model
{
    public class PluginGroupMap : ClassMap<MEC.Configuration.Base.GeneralSettings.PluginGroup>
    {
        public PluginGroupMap()
        {
            Table("tb_plugingroups");

            Id(x => x.ID)
                    .Column("id")
                    .Unique()
                    .Not.Nullable()
                    .GeneratedBy.Assigned();

            Map(x => x.IsEnabled)
                    .Column("enabled")
                    .Not.Nullable();

        }
    }
}
