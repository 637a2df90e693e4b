/*
 * Maps the ProcessedEmail entity to the meces_processed table with FluentNHibernate; only the key
 * and serverid are required columns.
 */
using FluentNHibernate.Mapping;

namespace ZalriNia.Reporting.Model
{
    class ProcessEmailMap : ClassMap<ProcessedEmail>
    {
        public ProcessEmailMap()
        {
            Table("meces_processed");

            // The identifier is read from the uniqueguid column, capped at 40 characters, and must
            // be present.
            Id(x => x.Id).Unique().Column("uniqueguid").Length(40).Not.Nullable();

            Map(x => x.DateTime).Column("datetime").Nullable();
            Map(x => x.Subject).Column("subject").Nullable();
            Map(x => x.MessageId).Column("messageid").Nullable();
            Map(x => x.Direction).Column("direction").Nullable();
            Map(x => x.Size).Column("size").Nullable();

            Map(x => x.ServerId).Column("serverid").Not.Nullable();
        }
    }
}
