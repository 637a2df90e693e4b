using System.Runtime.Serialization;
using MEC.Configuration.Base.AntiVirusRules;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries the virus scan engine list between the nodes.
    /// </summary>
    [DataContract]
    public class VSLContract : BaseCentralizationContract
    {
        [DataMember]
        public VirusScanList VirusScanList { get; set; }
    }
}
