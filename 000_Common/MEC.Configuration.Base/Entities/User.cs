using System.Collections.Generic;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// A user or group given access to the configuration.
    /// </summary>
    public class User
    {
        public User()
        {
            RoleName = new List<string>();
        }

        public string Sid { get; set; }
        public string Username { get; set; }
        public bool Locked { get; set; }
        public bool IsGroup { get; set; }
        public List<string> RoleName { get; set; }
    }
}
