/*
 * Maps AFAttachment to tb_attachauth_attachlist for FluentNHibernate, with an identity key and a
 * nullable item column.
 */
using System;

using FluentNHibernate.Mapping;
using MEC.Configuration.Base.ContentFilteringRules;

namespace ZalriNia.ControlLists.ContentFiltering.AttachmentFiltering.Model
{
    public class AFAttachmentMap : ClassMap<AFAttachment>
    {
        public AFAttachmentMap()
        {
            Table("tb_attachauth_attachlist");
            // The database identity column generates the key, so a new attachment gets its ID on
            // insert.
            Id(x => x.ID).Column("id").Unique().Not.Nullable().GeneratedBy.Identity();
            Map(x => x.Item).Column("item").Nullable();            
        }
    }
}
