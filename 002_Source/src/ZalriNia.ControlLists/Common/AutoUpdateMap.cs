/*
 * Maps AutoUpdate objects to rows of tb_autoupdate with FluentNHibernate, linking the ID key and
 * three flag columns, all declared non-nullable.
 */
using FluentNHibernate.Mapping;
using MEC.Configuration.Base;
using System;

namespace ZalriNia.ControlLists.Common
{
    public class AutoUpdateMap : ClassMap<AutoUpdate>
    {
        public AutoUpdateMap()
        {
            Table("tb_autoupdate");
            Id(x => x.ID).Column("id").Not.Nullable();
            Map(x => x.EnableRule).Column("enablerule").Not.Nullable();
            Map(x => x.EnableNotifyOnSuccess).Column("enablenotifyonsuccess").Not.Nullable();
            Map(x => x.CheckUpdates).Column("checkupdates").Not.Nullable();
        }
    }
}
