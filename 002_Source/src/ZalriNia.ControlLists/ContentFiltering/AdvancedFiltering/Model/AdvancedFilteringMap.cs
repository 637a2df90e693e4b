/*
 * Maps the AdvancedFiltering rule class to the tb_advancedfiltering table with FluentNHibernate,
 * one column per property plus a one-to-many link to the rule's users. Only the name, priority,
 * search string, action type, log file and move-to folder columns may be null, and every flag
 * column is required.
 */
using System;
using FluentNHibernate.Mapping;
using MEC.Configuration.Base.ContentFilteringRules;

namespace ZalriNia.ControlLists.ContentFiltering.AdvancedFiltering.Model
{
    public class AdvancedFilteringMap : ClassMap<MEC.Configuration.Base.ContentFilteringRules.AdvancedFiltering>
    {
        public AdvancedFilteringMap()
        {
            Table("tb_advancedfiltering");

            // Assigned means NHibernate never generates the key, so the caller must set ID before
            // saving. Two rules with the same ID clash on this unique column.
            Id(x => x.ID).Column("id").Unique().Not.Nullable().GeneratedBy.Assigned();
            Map(x => x.DisplayName).Column("displayname").Nullable();
            Map(x => x.Priority).Column("priority").Nullable();
            Map(x => x.ExcludeUsers).Column("excludeusers").Not.Nullable();
            Map(x => x.Enabled).Column("enabled").Not.Nullable();
            Map(x => x.Inbound).Column("inbound").Not.Nullable();
            Map(x => x.Outbound).Column("outbound").Not.Nullable();
            Map(x => x.ScanInternal).Column("scaninternal").Not.Nullable();
            Map(x => x.CheckHeaders).Column("chkheaders").Not.Nullable();
            Map(x => x.CheckSubject).Column("chksubject").Not.Nullable();
            Map(x => x.CheckBody).Column("chkbody").Not.Nullable();
            Map(x => x.CheckAttachmentName).Column("chkattachname").Not.Nullable();
            Map(x => x.CheckAttachmentContent).Column("chkattachcontent").Not.Nullable();
            Map(x => x.StartsWith).Column("startswith").Not.Nullable();
            Map(x => x.EndsWith).Column("endswith").Not.Nullable();
            // The backticks tell NHibernate to quote the column name in the database dialect's own
            // style, so a name that is also an SQL keyword can still be used.
            Map(x => x.Contains).Column("`contains`").Not.Nullable();
            Map(x => x.MatchesExactly).Column("matchesexactly").Not.Nullable();
            Map(x => x.MatchesRegex).Column("matchesregex").Not.Nullable();
            Map(x => x.SearchString).Column("searchstring").Nullable();
            Map(x => x.ActionType).Column("actiontype").Nullable();
            Map(x => x.NotifyUser).Column("notifyuser").Not.Nullable();
            Map(x => x.NotifyManager).Column("notifymanager").Not.Nullable();
            Map(x => x.Log).Column("log").Not.Nullable();
            Map(x => x.LogFile).Column("logfile").Nullable();
            Map(x => x.MoveToFolder).Column("movetofolder").Nullable();
            Map(x => x.Block).Column("block").Not.Nullable();
            Map(x => x.AutoSanitize).Column("autosanitize").Not.Nullable();
            // Users are found through the ruleid column of their own table. Cascade.All passes a
            // rule's saves, updates and deletes on to its users, and AsBag holds them as an
            // unordered collection that allows duplicates.
            HasMany(x => x.Users).KeyColumn("ruleid").Cascade.All().AsBag();
        }
    }
}
