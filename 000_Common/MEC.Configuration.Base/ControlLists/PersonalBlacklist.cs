namespace MEC.Configuration.Base.ControlLists
{
    /// <summary>
    /// An entry of a user's personal blacklist.
    /// </summary>
    public class PersonalBlacklist
    {
        public PersonalBlacklist()
        {
        }

        public PersonalBlacklist(string email, string user)
        {
            Id = new PersonalBlacklistId
            {
                EmailId = new Email { EmailAddress = email },
                UserId = new User { Sid = user }
            };
        }

        public virtual PersonalBlacklistId Id { get; set; }
    }

    /// <summary>
    /// The key of a personal blacklist entry: the address and the user.
    /// </summary>
    public class PersonalBlacklistId : PersonalListKey
    {
    }
}
