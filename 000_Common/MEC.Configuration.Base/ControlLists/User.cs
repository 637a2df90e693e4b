using System.Collections.Generic;

namespace MEC.Configuration.Base.ControlLists
{
    /// <summary>
    /// The owner of personal whitelist and blacklist entries: a SID, with the addresses it goes by.
    /// </summary>
    public class User
    {
        public User()
        {
            UserEmails = new List<string>();
        }

        public virtual int UserId { get; set; }
        public virtual string Sid { get; set; }
        public virtual IList<string> UserEmails { get; set; }
    }
}
