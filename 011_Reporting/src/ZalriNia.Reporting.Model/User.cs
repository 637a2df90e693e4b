/*
 * Defines the user entity with an integer id, a required unique email address and a local flag,
 * and maps it to the meces_users table.
 */
using System;
using FluentNHibernate.Mapping;

namespace ZalriNia.Reporting.Model
{
    public class User
    {
        private int id;

        public virtual int Id
        {
            get { return id; }
            set { id = value; }
        }

        private string emailAddress;

        public virtual string EmailAddress
        {
            get { return emailAddress; }
            set { emailAddress = value; }
        }

        private bool isLocal;

        public virtual bool IsLocal
        {
            get { return isLocal; }
            set { isLocal = value; }
        }

        #region Specialized members
        /// <summary>
        /// Only Id feeds the hash, so unsaved users whose id is still 0 all share one hash.
        /// </summary>
        public override int GetHashCode()
        {
            return Id;
        }
        #endregion
    }

    class UserMap : ClassMap<User>
    {
        public UserMap()
        {
            Table("meces_users");
            // The database's native generator assigns ids and uses the seq_userid sequence where
            // the dialect supports sequences.
            Id(x => x.Id).Column("id").Unique().Not.Nullable().GeneratedBy.Native("`seq_userid`");
            Map(x => x.EmailAddress).Column("emailaddress").Not.Nullable().Unique().Index("emailaddressindex");
            Map(x => x.IsLocal).Column("islocal").Not.Nullable();
        }
    }
}
