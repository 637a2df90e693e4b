/*
 * Maps HTML sanitizer settings and their two child lists of text entries to three tables with
 * FluentNHibernate. The parent row in tb_htmscriptremover holds the enable and scan flags.
 * Exclusion rows and whitelist rows point back to it through parent_id, and both lists are loaded
 * together with the parent.
 */
using FluentNHibernate.Mapping;
using MEC.Configuration.Base.HtmlSanitizer;
using System;

namespace ZalriNia.ControlLists.HtmlSanitizer.Model
{
    public class HtmlSanitizerMap : ClassMap<HtmlSanitizerObj>
    {
        public HtmlSanitizerMap()
        {
            Table("tb_htmscriptremover");
            // The parent's ID is assigned by the application, not generated, so it must be set
            // before the object is saved.
            Id(x => x.ID).Column("id").Unique().Not.Nullable().GeneratedBy.Assigned();
            Map(x => x.IsEnabled).Column("enabled").Not.Nullable();
            Map(x => x.ScanInbound).Column("scaninbound").Not.Nullable();
            Map(x => x.ScanOutbound).Column("scanoutbound").Not.Nullable();
            Map(x => x.ExSpf).Column("exspf").Not.Nullable();

            HasMany(x => x.Exclusions).KeyColumn("parent_id").Table("tb_htmscriptexclusions").AsBag().Not.LazyLoad();
            HasMany(x => x.WhiteList).KeyColumn("parent_id").Table("tb_htmscriptwl").AsBag().Not.LazyLoad();
        }
    }

    public class HtmlExclusionMap : ClassMap<HtmlExclusionEntry>
    {
        public HtmlExclusionMap()
        {
            Table("tb_htmscriptexclusions");
            Id(x => x.ID).Column("id").Unique().Not.Nullable().GeneratedBy.Identity();
            Map(x => x.ParentID).Column("parent_id").Not.Nullable();
            // Entry is unique across the whole child table, not per parent, so the same text
            // cannot be stored under two parents.
            Map(x => x.Entry).Column("entry").Unique().Not.Nullable();
        }
    }

    public class HtmlWhiteListEntryMap : ClassMap<HtmlWhiteListEntry>
    {
        public HtmlWhiteListEntryMap()
        {
            Table("tb_htmscriptwl");
            Id(x => x.ID).Column("id").Unique().Not.Nullable().GeneratedBy.Identity();
            Map(x => x.ParentID).Column("parent_id").Not.Nullable();
            Map(x => x.Entry).Column("entry").Unique().Not.Nullable();
        }
    }
}
