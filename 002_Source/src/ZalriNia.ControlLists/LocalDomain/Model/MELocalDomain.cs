/*
 * Maps the MELocalDomain class onto the domain_list table with Fluent NHibernate; the me session
 * factory in the local domain layer uses this map. The row key comes from a database identity
 * column and entry is required. The DKIM columns either allow null or carry a default value.
 */
using MEC.Configuration.Base;
using FluentNHibernate.Mapping;

namespace ZalriNia.ControlLists.LocalDomain.Model
{
    public class MELocalDomainMap : ClassMap<MELocalDomain>
    {
        public MELocalDomainMap()
        {
            Table("domain_list");

            Id(x => x.ID).Column("id").Unique().Not.Nullable().GeneratedBy.Identity();

            Map(x => x.Entry).Column("entry").Not.Nullable();
            Map(x => x.Description).Column("Description").Nullable();

            // Default sets the column default used when NHibernate generates the schema; it does
            // not fill the property when an object is saved or loaded.
            Map(x => x.DkimEnabled).Column("dkim_enabled").Default("0");
            Map(x => x.DkimPrivateKeyStore).Column("dkim_private_key_store").Nullable();
            Map(x => x.DkimPrivateKeyInfo).Column("dkim_private_key_info").Nullable();
            Map(x => x.DkimCertificateName).Column("dkim_certificate_name").Nullable();
            Map(x => x.DkimSignatureTtl).Column("dkim_signature_ttl").Default("604800");
            Map(x => x.DkimKeyCacheTimeoutMinutes).Column("dkim_key_cache_timeout").Default("43200");
            Map(x => x.DkimHeadersFrom).Column("dkim_headers_from").Default("1");
            Map(x => x.DkimHeadersTo).Column("dkim_headers_to").Default("1");
            Map(x => x.DkimHeadersSubject).Column("dkim_headers_subject").Default("1");
            Map(x => x.DkimHeadersDate).Column("dkim_headers_date").Default("1");
            Map(x => x.DkimHeadersMessageId).Column("dkim_headers_message_id").Default("1");
            Map(x => x.DkimSelector).Column("dkim_selector").Nullable();

        }
    }
}
