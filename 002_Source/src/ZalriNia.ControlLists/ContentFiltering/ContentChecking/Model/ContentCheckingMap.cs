/*
 * Maps the ContentChecking rule to tb_contcheck and ties it to its four child collections. The
 * rule's Id is assigned by the application, unlike the identity keys of the attachment, body and
 * subject tables. Most mapped columns are declared not-null, while display name, priority,
 * attachment checking mode, action type, log file and move-to folder accept null. Each child
 * collection is an unordered bag joined on a key column in the child table and cascades all
 * operations, so saving or deleting a rule also saves or deletes its children.
 */
using System;
using System.Linq;
using FluentNHibernate.Mapping;
using MEC.Configuration.Base.ContentFilteringRules;

namespace ZalriNia.ControlLists.ContentFiltering.ContentChecking.Model
{
    public class ContentCheckingMap : ClassMap<MEC.Configuration.Base.ContentFilteringRules.ContentChecking>
    {
        public ContentCheckingMap()
        {
            Table("tb_contcheck");

            // GeneratedBy.Assigned means the ID has to be set before saving, because NHibernate
            // will not create one.
            Id(x => x.ID).Column("Id").Unique().Not.Nullable().GeneratedBy.Assigned();
            // Length(255) sets the column size used when NHibernate generates the schema.
            Map(x => x.DisplayName).Column("displayname").Nullable().Length(255);
            Map(x => x.Priority).Column("priority").Nullable();
            Map(x => x.ExcludeUsers).Column("excludeusers").Not.Nullable();
            Map(x => x.Enabled).Column("enabled").Not.Nullable();
            Map(x => x.Inbound).Column("inbound").Not.Nullable();
            Map(x => x.Outbound).Column("outbound").Not.Nullable();
            Map(x => x.ScanInternal).Column("scaninternal").Not.Nullable();
            Map(x => x.ScanFtpHttp).Column("scanftphttp").Not.Nullable();
            Map(x => x.CheckSubject).Column("chksubject").Not.Nullable();
            Map(x => x.WholeWordSubject).Column("wholewordsubj").Not.Nullable();
            Map(x => x.CheckBody).Column("chkbody").Not.Nullable();
            Map(x => x.WholeWord).Column("wholeword").Not.Nullable();
            Map(x => x.AttachmentCheckingMode).Column("attcheckingmode").Nullable();
            Map(x => x.CheckPGP).Column("chkpgp").Not.Nullable();
            Map(x => x.ActionType).Column("actiontype").Nullable();
            Map(x => x.NotifyUser).Column("notifyuser").Not.Nullable();
            Map(x => x.NotifyManager).Column("notifymanager").Not.Nullable();
            Map(x => x.Log).Column("log").Not.Nullable();
            Map(x => x.LogFile).Column("logfile").Nullable();
            Map(x => x.MoveToFolder).Column("movetofolder").Nullable();
            Map(x => x.Block).Column("block").Not.Nullable();
            Map(x => x.AutoSanitize).Column("autosanitize").Not.Nullable();
            Map(x => x.CheckDisplayName).Column("chkdisplayname").Not.Nullable();

            HasMany(x => x.AttachmentList)
                .KeyColumn("parent_id")
                .Cascade.All()
                .AsBag();
            HasMany(x => x.BodyList)
                .KeyColumn("parent_id")
                .Cascade.All()
                .AsBag();
            HasMany(x => x.SubjectList)
                .KeyColumn("parent_id")
                .Cascade.All()
                .AsBag();
            // Users join on ruleid rather than parent_id, so the rule-user table uses its own key
            // column name.
            HasMany(x => x.Users)
                .KeyColumn("ruleid")
                .Cascade.All()
                .AsBag();
            
        }
    }
}
