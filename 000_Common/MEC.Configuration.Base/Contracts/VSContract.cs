using System.Runtime.Serialization;
using MEC.Configuration.Base.AntiVirusRules;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries the virus scanning settings between the nodes.
    /// </summary>
    [DataContract]
    public class VSContract : BaseCentralizationContract
    {
        [DataMember]
        public VirusScan VirusScan { get; set; }
    }
}
