/*
 * Maps CCAttachment to tb_contcheck_attachlist with a database-generated identity id and a
 * nullable extension column; the parent_id link is declared by the rule's mapping.
 */
using System;
using FluentNHibernate.Mapping;
using MEC.Configuration.Base.ContentFilteringRules;


namespace ZalriNia.ControlLists.ContentFiltering.ContentChecking.Model
{
    public class CCAttachmentMap : ClassMap<CCAttachment>
    {
        public CCAttachmentMap()
        {
            Table("tb_contcheck_attachlist");

            Id(x => x.ID).Column("id").Unique().Not.Nullable().GeneratedBy.Identity();
            Map(x => x.Extension).Column("extension").Nullable();
        }
    }
}
