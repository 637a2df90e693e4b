/*
 * Defines a spam record whose key joins an email id and a plugin id, and maps it to the meces_spam
 * table with FluentNHibernate. SpamEmail holds the key object and a required block reason id.
 * SpamEmailId gives both key parts value equality and hashing, which NHibernate needs to match
 * composite keys across separate instances. The email id shares the uniqueguid column name used as
 * the identifier in meces_processed.
 */
using System;
using FluentNHibernate.Mapping;

namespace ZalriNia.Reporting.Model
{
    public class SpamEmail
    {
        private SpamEmailId id;

        public virtual SpamEmailId Id
        {
            get { return id; }
            set { id = value; }
        }

        private int blockReasonId;

        public virtual int BlockReasonId
        {
            get { return blockReasonId; }
            set { blockReasonId = value; }
        }
    }

    public class SpamEmailId : IEquatable<SpamEmailId>
    {
        private string emailId;

        public virtual string EmailId
        {
            get { return emailId; }
            set { emailId = value; }
        }

        private int pluginId;

        public virtual int PluginId
        {
            get { return pluginId; }
            set { pluginId = value; }
        }

        public bool Equals(SpamEmailId other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // The static object.Equals treats two null email ids as equal rather than throwing.
            return Equals(EmailId, other.EmailId) && PluginId == other.PluginId;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // This check requires the exact same runtime type, so an instance of a derived type
            // never equals a plain SpamEmailId, even with matching fields.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((SpamEmailId) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null email id hashes as 0, so the key {null, 5} hashes to 5. Unchecked lets
                // the multiplication wrap on overflow instead of throwing.
                return ((EmailId != null ? EmailId.GetHashCode() : 0)*397) ^ PluginId;
            }
        }
    }

    class SpamEmailMap : ClassMap<SpamEmail>
    {
        public SpamEmailMap()
        {
            Table("meces_spam");
            // Both columns together form the key, so one email can have a separate row for each
            // plugin.
            CompositeId<SpamEmailId>(x => x.Id)
                .KeyProperty(x => x.EmailId, "uniqueguid").Mapped()
                .KeyProperty(x => x.PluginId, "pluginid").Mapped();
            Map(x => x.BlockReasonId).Column("blockreasonid").Not.Nullable();
        }
    }
}
