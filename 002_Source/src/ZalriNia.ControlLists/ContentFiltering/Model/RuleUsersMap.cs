/*
 * Maps RuleUsers onto table tb_ruleusers for the content-filtering session factory.
 */
using System;
using System.Linq.Expressions;
using FluentNHibernate.Mapping;

using MEC.Configuration.Base.ContentFilteringRules;

namespace ZalriNia.ControlLists.ContentFiltering.Model
{
    public class RuleUsersMap : ClassMap<RuleUsers>
    {
        public RuleUsersMap()
        {
            Table( "tb_ruleusers" );
            // The identity column gives the database the job of generating id.
            Id(x => x.ID).Column("id").Unique().Not.Nullable().GeneratedBy.Identity();
            Map(x => x.UserID).Column("userid").Nullable();
            Map(x => x.RuleType).Column("ruletype").Nullable();
        }
    }
}
