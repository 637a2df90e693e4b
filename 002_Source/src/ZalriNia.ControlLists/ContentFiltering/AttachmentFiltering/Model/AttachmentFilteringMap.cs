/*
 * Maps the AttachmentFiltering rule to tb_attachauth for FluentNHibernate, one property per
 * column. It also links each rule to its attachment list and its users as child collections. The
 * flag columns are non-nullable, while sizes, action type, names, log file and folder may be null.
 */
using System;
using System.Linq;

using FluentNHibernate.Mapping;
using MEC.Configuration.Base.ContentFilteringRules;

namespace ZalriNia.ControlLists.ContentFiltering.AttachmentFiltering.Model
{
    public class AttachmentFilteringMap : ClassMap<MEC.Configuration.Base.ContentFilteringRules.AttachmentFiltering>
    {
        public AttachmentFilteringMap()
        {
            Table("tb_attachauth");
            // Assigned means the application must set ID before saving. Unlike attachments, the
            // database does not generate this key.
            Id(x => x.ID).Column("id").Unique().Not.Nullable().GeneratedBy.Assigned();
            Map(x => x.Enabled).Column("enabled").Not.Nullable();
            Map(x => x.ExcludeUsers).Column("excludeusers").Not.Nullable();
            Map(x => x.Priority).Column("priority").Not.Nullable();
            Map(x => x.MaxAttachmentSize).Column("maxattachsize").Nullable();
            Map(x => x.ActionType).Column("actiontype").Nullable();
            Map(x => x.DisplayName).Column("displayname").Nullable();
            Map(x => x.AttachmentCheckingMode).Column("attcheckmode").Nullable();
            Map(x => x.CheckAttachEx).Column("checkattachex").Not.Nullable();
            Map(x => x.CheckSize).Column("checksize").Not.Nullable();
            Map(x => x.CheckInbound).Column("checkinbound").Not.Nullable();
            Map(x => x.CheckOutbound).Column("checkoutbound").Not.Nullable();
            Map(x => x.ScanInternal).Column("scaninternal").Not.Nullable();
            Map(x => x.ScanFtpHttp).Column("scanftphttp").Not.Nullable();
            Map(x => x.Block).Column("block").Not.Nullable();
            Map(x => x.NotifyUser).Column("notifyuser").Not.Nullable();
            Map(x => x.NotifyManager).Column("notifymanager").Not.Nullable();
            Map(x => x.Log).Column("log").Not.Nullable();
            Map(x => x.LogFile).Column("logfile").Nullable();
            Map(x => x.MoveToFolder).Column("movetofolder").Nullable();
            Map(x => x.AutoSanitize).Column("autosanitize").Not.Nullable();
            Map(x => x.CheckFileTypeSize).Column("checkfiletypesize").Not.Nullable();
            Map(x => x.MaxFileTypeSize).Column("maxfiletypesize").Nullable();
            Map(x => x.CheckType).Column("checktype").Not.Nullable();
            // Attachment rows point to their rule through parent_id. Cascade.All saves, updates
            // and deletes them along with the rule, and AsBag keeps them as an unordered
            // collection that allows duplicates.
            HasMany(x => x.AttachmentList).KeyColumn("parent_id").Cascade.All().AsBag();
            // User rows link to the rule through ruleid rather than parent_id, and they also
            // cascade with the rule.
            HasMany(x => x.Users).KeyColumn("ruleid").Cascade.All().AsBag();
        }
    }
}
