/*
 * Maps the virus scan priority rows to tb_vse_plugin and the virus scan settings to tb_vse for
 * FluentNHibernate. Every mapped column is non-null and each id is unique.
 */
using System;
using FluentNHibernate.Conventions.AcceptanceCriteria;
using MEC.Configuration.Base.AntiVirusRules;
using FluentNHibernate.Mapping;

namespace ZalriNia.ControlLists.AntiVirus.VirusScanList.Model
{
    public class PriorityMap : ClassMap<Priority>
    {
        public PriorityMap()
        {
            Table("tb_vse_plugin");
            // The rule id and index are stored as pluginruleid and pluginindex; UpdatePriority
            // looks rows up by RuleId.
            Id(x => x.ID).Column("id").Unique().Not.Nullable();
            Map(x => x.RuleId).Column("pluginruleid").Not.Nullable();
            Map(x => x.Index).Column("pluginindex").Not.Nullable();
        }
    }

    public class VirusScanListMap : ClassMap<MEC.Configuration.Base.AntiVirusRules.VirusScanList>
    {
        public VirusScanListMap()
        {
            Table("tb_vse");
            // Enabled, StopScanEngine and ScanThreshold are the three fields UpdateRule copies
            // onto the stored row.
            Id(x => x.ID).Column("id").Unique().Not.Nullable();
            Map(x => x.Enabled).Column("enabled").Not.Nullable();
            Map(x => x.StopScanEngine).Column("stopscanengine").Not.Nullable();
            Map(x => x.ScanThreshold).Column("scanthreshold").Not.Nullable();
        }
    }
}
