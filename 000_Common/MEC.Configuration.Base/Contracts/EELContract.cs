using System.Collections.Generic;
using System.Runtime.Serialization;
using MEC.Configuration.Base.AdvancedEmailSecurityRules;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries the email exploit list between the nodes.
    /// </summary>
    [DataContract]
    public class EELContract : BaseCentralizationContract
    {
        [DataMember]
        public List<EmailExploitListItem> EmailExploitList { get; set; }
    }
}
