using System;
using System.Linq;
using FluentNHibernate.Mapping;

namespace ZalriNia.Reporting.Model
{
    /// <summary>
    /// Class that helps with mapping Servers class objects
    /// </summary>
    class ServerMap: ClassMap<Servers>
    {
        public ServerMap()
        {
            Table("meces_servers");
            // Ids are never generated by NHibernate, so the caller must set Id before saving. The
            // schema upgrade uses a hash of the lowercased host name.
            Id(x => x.Id).Column("id").Unique().Not.Nullable().GeneratedBy.Assigned();
            Map(x => x.ServerName).Column("servername").Not.Nullable().Unique().Index("servernameindex").Length(255);
        }
    }
}
