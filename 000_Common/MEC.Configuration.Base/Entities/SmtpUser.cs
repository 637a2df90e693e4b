using System;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// A user of SMTP mode (table usertable). No caller sets the id, so a new user makes one.
    /// </summary>
    public class SmtpUser
    {
        public SmtpUser()
        {
            ID = Guid.NewGuid().ToString();
        }

        public virtual string ID { get; set; }
        public virtual string Mail { get; set; }
    }
}
