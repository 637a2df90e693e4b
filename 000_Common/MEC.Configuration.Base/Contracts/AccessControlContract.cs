using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries the access control users between the nodes.
    /// </summary>
    [DataContract]
    public class AccessControlContract : BaseCentralizationContract
    {
        [DataMember]
        public List<User> UsersList { get; set; }
    }
}
