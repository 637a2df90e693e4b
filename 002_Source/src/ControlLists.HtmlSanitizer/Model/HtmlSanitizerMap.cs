/*
 * Maps the sanitizer settings entity to the html_sanitizer table through FluentNHibernate, with an
 * identity key and four setting columns.
 */
using FluentNHibernate.Mapping;
using MEC.Configuration.Base.HtmlSanitizer;

namespace ZalriNia.ControlLists.HtmlSanitizer.Model
{
    public class HtmlSanitizerMap : ClassMap<HtmlSanitizerObj>
    {
        public HtmlSanitizerMap()
        {
            Table("html_sanitizer");

            // Identity generation means the database assigns the id on insert, so a new object has
            // its ID only after it is saved.
            Id(x => x.ID).Column("id").Unique().Not.Nullable().GeneratedBy.Identity();

            Map(x => x.IsEnabled).Column("is_enabled");
            Map(x => x.ScanInbound).Column("scan_inbound");
            Map(x => x.ScanOutbound).Column("scan_outbound");
            Map(x => x.ExSpf).Column("exclude_spf");
        }
    }
}
