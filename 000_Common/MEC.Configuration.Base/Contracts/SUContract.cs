using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries the SMTP-mode users between the nodes.
    /// </summary>
    [DataContract]
    public class SUContract : BaseCentralizationContract
    {
        [DataMember]
        public List<SmtpUser> SmtpUsers { get; set; }
    }
}
