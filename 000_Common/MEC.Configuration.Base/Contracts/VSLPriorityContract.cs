using System.Collections.Generic;
using System.Runtime.Serialization;
using MEC.Configuration.Base.AntiVirusRules;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries the virus scan engine priorities between the nodes.
    /// </summary>
    [DataContract]
    public class VSLPriorityContract : BaseCentralizationContract
    {
        [DataMember]
        public List<Priority> PriorityList { get; set; } = new List<Priority>();
    }
}
