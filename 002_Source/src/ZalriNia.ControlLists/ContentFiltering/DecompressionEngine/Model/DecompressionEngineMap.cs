/*
 * Fluent NHibernate mapping that stores DecompressionEngine rules in tb_deq, mapping each property
 * to a column whose name often differs (for example, Enabled is stored in enablerule). Limits,
 * action and notification flags are required. Only the log file, display name, move-to folder and
 * exclusion switch may be null.
 */
using System;
using System.Data.Sql;
using System.Configuration;
using FluentNHibernate.Mapping;
using MEC.Configuration.Base.ContentFilteringRules;

namespace ZalriNia.ControlLists.ContentFiltering.DecompressionEngine.Model
{
    public class DecompressionEngineMap : ClassMap<MEC.Configuration.Base.ContentFilteringRules.DecompressionEngine>
    {
        public DecompressionEngineMap()
        {
            Table("tb_deq");
            // Assigned means NHibernate never generates this ID, so the caller must set it before
            // saving, unlike the identity ID on exclusions.
            Id(x => x.ID).Column("id").Unique().Not.Nullable().GeneratedBy.Assigned();
            Map(x => x.MaxCompressFiles).Column("maxcomprfiles").Not.Nullable();
            Map(x => x.MaxRecursion).Column("maxrecursion").Not.Nullable();
            Map(x => x.MaxArchiveSize).Column("maxarchivesize").Not.Nullable();
            Map(x => x.Enabled).Column("enablerule").Not.Nullable();
            Map(x => x.ActionType).Column("actiontype").Not.Nullable();
            Map(x => x.NotifyUser).Column("notifyuser").Not.Nullable();
            Map(x => x.NotifyManager).Column("notifymanager").Not.Nullable();
            Map(x => x.Block).Column("block").Not.Nullable();
            Map(x => x.Log).Column("log").Not.Nullable();
            // The nullable columns start here; saving null in any earlier column breaks its
            // not-null rule.
            Map(x => x.LogFile).Column("logfile").Nullable();
            Map(x => x.DisplayName).Column("displayname").Nullable();
            Map(x => x.MoveToFolder).Column("movetofolder").Nullable();
            Map(x => x.AutoSanitize).Column("autosanitize").Not.Nullable();
            Map(x => x.EnableExclusions).Column("enableexclusions").Nullable();
        }
    }
}
