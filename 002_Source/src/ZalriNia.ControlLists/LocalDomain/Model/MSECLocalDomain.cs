/*
 * Maps MSECLocalDomain onto the tb_general_localdomain table for the msec session factory: an
 * identity id plus a required parent_id and item on each row.
 */
using FluentNHibernate.Mapping;
using MEC.Configuration.Base;

namespace ZalriNia.ControlLists.LocalDomain.Model
{
    public class MSECLocalDomainMap : ClassMap<MSECLocalDomain>
    {
        public MSECLocalDomainMap()
        {
            Table("tb_general_localdomain");

            Id(x => x.ID).Column("id").Unique().Not.Nullable().GeneratedBy.Identity();

            Map(x => x.ParentID).Column("parent_id").Not.Nullable();
            Map(x => x.Item).Column("item").Not.Nullable();
        }
    }
}
