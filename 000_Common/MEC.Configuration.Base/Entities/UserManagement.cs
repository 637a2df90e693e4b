using System.Collections.Generic;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// The access control settings: the users and whether they come from Active Directory.
    /// </summary>
    public class UserManagement
    {
        public UserManagement()
        {
            UserList = new List<User>();
        }

        public bool UsingActiveDirectory { get; set; }
        public List<User> UserList { get; set; }
    }
}
