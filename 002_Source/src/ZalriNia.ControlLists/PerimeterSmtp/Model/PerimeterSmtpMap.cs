/*
 * Maps PerimeterSmtpServer to the perimetersmtpservers table for FluentNHibernate, with an
 * identity-generated id column, a required ip column and an optional description.
 */
using System;
using FluentNHibernate.Mapping;
using MEC.Configuration.Base;

namespace ZalriNia.ControlLists.PerimeterSmtp.Model
{
    public class PerimeterSmtpMap : ClassMap<PerimeterSmtpServer>
    {
        public PerimeterSmtpMap()
        {
            Table("perimetersmtpservers");
            Id(x => x.ID).Column("id").Unique().Not.Nullable().GeneratedBy.Identity();
            Map(x => x.IP).Column("ip").Not.Nullable();
            Map(x => x.Description).Column("description").Nullable();
        }
    }
}
