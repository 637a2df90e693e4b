/*
 * Maps the link between a processed email and a user, with the user's role, keyed by the pair of
 * email id and user id. EmailUserId gives value equality on that pair, which NHibernate relies on
 * to tell composite-key entities apart within a session.
 */
using System;
using FluentNHibernate.Mapping;

namespace ZalriNia.Reporting.Model
{
    /// <summary>
    /// How a user takes part in an email
    /// </summary>
    public enum EmailUserType
    {
        Sender,
        Recipient,
        Both
    }

    /// <summary>
    /// A user of a processed email (table meces_emailusers)
    /// </summary>
    public class EmailUser
    {
        public EmailUser()
        {
            // Created up front so the mapped key properties of a new entity can be set without a
            // null check.
            Id = new EmailUserId();
        }

        public virtual EmailUserId Id { get; set; }

        public virtual EmailUserType Type { get; set; }
    }

    public class EmailUserId : IEquatable<EmailUserId>
    {
        public virtual string EmailId { get; set; }

        public virtual int UserId { get; set; }

        public bool Equals(EmailUserId other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return Equals(EmailId, other.EmailId) && UserId == other.UserId;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as EmailUserId);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines both key parts. For example, a null EmailId with UserId 7 gives 0*397 ^
                // 7 = 7. The unchecked block lets large string hashes wrap instead of throwing.
                return ((EmailId != null ? EmailId.GetHashCode() : 0)*397) ^ UserId;
            }
        }
    }

    class EmailUserMap : ClassMap<EmailUser>
    {
        public EmailUserMap()
        {
            Table("meces_emailusers");
            CompositeId<EmailUserId>(x => x.Id)
                .KeyProperty(x => x.EmailId, "emailid")
                .KeyProperty(x => x.UserId, "userid");
            // Stored as the enum's integer value: Sender 0, Recipient 1, Both 2.
            Map(x => x.Type).Column("type").CustomType<EmailUserType>().Not.Nullable();
        }
    }
}
