/*
 * Maps the reporting database's version table, keyed by a string id, to a class through
 * FluentNHibernate so the stored schema version number can be loaded as an entity.
 */
using System;

using FluentNHibernate.Mapping;

namespace ZalriNia.Reporting.Model
{
    /// <summary>
    /// Virtual members let NHibernate build proxies of the class.
    /// </summary>
    class DBVersion
    {
        public DBVersion()
        {

        }

        private string _id;

        public virtual string Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        // VERSION is the version number of the database
        private int _version;

        public virtual int Version
        {
            get
            {
                return _version;
            }
            set
            {
                _version = value;
            }
        }
    }

    class DBVersionMap : FluentNHibernate.Mapping.ClassMap<DBVersion>
    {
        public DBVersionMap()
        {
            // These names are lowercase; the session factory quotes every mapped identifier so
            // they match the quoted names used in raw Firebird SQL.
            Table("landetro_dle_db_version");
            Id(x => x.Id).Column("id");
            Map(x => x.Version).Column("version");
        }
    }
}
