using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries the local domains between the nodes.
    /// </summary>
    [DataContract]
    public class LDContract : BaseCentralizationContract
    {
        [DataMember]
        public List<MELocalDomain> LocalDomains { get; set; }
    }
}
