using System.Runtime.Serialization;
using MEC.Configuration.Base.AdvancedEmailSecurityRules;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries the email exploit settings between the nodes.
    /// </summary>
    [DataContract]
    public class EEContract : BaseCentralizationContract
    {
        [DataMember]
        public EmailExploitConfiguration EmailExploit { get; set; }
    }
}
