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
    public class PersonalWhitelistId : PersonalListKey
    {
    }
}
