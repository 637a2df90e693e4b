namespace MEC.Configuration.Base.ControlLists
{
    /// <summary>
    /// An entry of a user's personal whitelist.
    /// </summary>
    public class PersonalWhitelist
    {
        public PersonalWhitelist()
        {
        }

        public PersonalWhitelist(string email, string user)
        {
            Id = new PersonalWhitelistId
            {
                EmailId = new Email { EmailAddress = email },
                UserId = new User { Sid = user }
            };
        }

        public virtual PersonalWhitelistId Id { get; set; }
    }

    /// <summary>
    /// The key of a personal whitelist entry: the address and the user.
    /// </summary>
    public class PersonalWhitelistId
    {
        public virtual Email EmailId { get; set; }
        public virtual User UserId { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as PersonalWhitelistId;
            if (other == null || EmailId == null || UserId == null || other.EmailId == null || other.UserId == null)
                return ReferenceEquals(this, obj);

            return EmailId.EmailID == other.EmailId.EmailID && UserId.UserId == other.UserId.UserId;
        }

        public override int GetHashCode()
        {
            if (EmailId == null || UserId == null)
                return base.GetHashCode();

            return EmailId.EmailID * 397 ^ UserId.UserId;
        }
    }
}
