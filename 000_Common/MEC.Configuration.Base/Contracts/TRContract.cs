using System.Runtime.Serialization;
using MEC.Configuration.Base.AdvancedEmailSecurityRules;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries the trojan settings between the nodes.
    /// </summary>
    [DataContract]
    public class TRContract : BaseCentralizationContract
    {
        [DataMember]
        public Trojan Trojan { get; set; }
    }
}
