/*
 * Maps CCBody to tb_contcheck_body_list with a database-generated id and nullable words, operand
 * and index columns.
 */
using System;
using System.Linq;
using FluentNHibernate.Mapping;
using MEC.Configuration.Base.ContentFilteringRules;

namespace ZalriNia.ControlLists.ContentFiltering.ContentChecking.Model
{
    public class CCBodyMap : ClassMap<CCBody>
    {
        public CCBodyMap()
        {
            Table("tb_contcheck_body_list");

            Id(x => x.ID).Column("id").Not.Nullable().GeneratedBy.Identity();
            Map(x => x.Words).Column("words").Nullable();
            Map(x => x.Operand).Column("operand").Nullable();
            // Backticks make NHibernate quote the column name, since index is a reserved SQL word.
            Map(x => x.Index).Column("`index`").Nullable();
        }
    }
}
