/*
 * Maps block reason texts through Fluent NHibernate. The id is drawn from the database sequence
 * seq_blockreasonid, and the text is required and at most 255 characters long.
 */
using FluentNHibernate.Mapping;

namespace ZalriNia.Reporting.Model
{
    /// <summary>
    /// Why an email was blocked (table meces_blockreasons)
    /// </summary>
    public class BlockReason
    {
        public virtual int Id { get; set; }

        public virtual string Value { get; set; }
    }

    class BlockReasonMap : ClassMap<BlockReason>
    {
        public BlockReasonMap()
        {
            Table("meces_blockreasons");
            Id(x => x.Id).Column("id").Unique().Not.Nullable().GeneratedBy.Native("`seq_blockreasonid`");
            Map(x => x.Value).Column("blockreason").Not.Nullable().Length(255);
        }
    }
}
