/*
 * Fluent NHibernate mapping that stores DEExclusion rows in tb_deq_exclusions, with a required
 * entry and parent_id and a database-generated id.
 */
using System;
using System.Data.Sql;
using FluentNHibernate.Mapping;
using MEC.Configuration.Base.ContentFilteringRules;

namespace ZalriNia.ControlLists.ContentFiltering.DecompressionEngine.Model
{
    public class DEExclusionMap : ClassMap<DEExclusion>
    {
        public DEExclusionMap()
        {
            Table("tb_deq_exclusions");
            // Identity means the database sets ID on insert, so callers need not set it on new
            // exclusions.
            Id(x => x.ID).Column("id").Unique().Not.Nullable().GeneratedBy.Identity();
            Map(x => x.Entry).Column("entry").Not.Nullable();
            Map(x => x.ParentID).Column("parent_id").Not.Nullable();
        }
    }
}
