/*
 * Maps the virus scan rule onto tb_virusscan. The id is assigned by the code, and enabled is
 * non-null.
 */
using FluentNHibernate.Mapping;

namespace ZalriNia.ControlLists.AntiVirus.VirusScan.Model
{
    public class VirusScanMap : ClassMap<MEC.Configuration.Base.AntiVirusRules.VirusScan>
    {
        public VirusScanMap()
        {
            Table("tb_virusscan");
            // Because the id is Assigned, each rule must carry its ID before Insert, and
            // UpdateRule also matches rows by that ID.
            Id(x => x.ID).Column("id").Unique().Not.Nullable().GeneratedBy.Assigned();
            Map(x => x.Enabled).Column("enabled").Not.Nullable();
        }
    }
}
