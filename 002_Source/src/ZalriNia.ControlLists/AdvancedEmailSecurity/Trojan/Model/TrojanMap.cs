/*
 * Maps the trojan rule onto tb_trojan. The id is assigned by the code rather than the database,
 * and enabled is non-null.
 */
using FluentNHibernate.Mapping;

namespace ZalriNia.ControlLists.AdvancedEmailSecurity.Trojan.Model
{
    public class TrojanMap : ClassMap<MEC.Configuration.Base.AdvancedEmailSecurityRules.Trojan>
    {
        public TrojanMap()
        {
            Table("tb_trojan");
            // Because the id is Assigned, the rule passed to Insert must already carry its ID.
            Id(x => x.ID).Column("id").Unique().Not.Nullable().GeneratedBy.Assigned();
            Map(x => x.Enabled).Column("enabled").Not.Nullable();
        }
    }
}
