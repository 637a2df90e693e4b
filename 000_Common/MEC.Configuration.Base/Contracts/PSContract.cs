using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries the perimeter SMTP servers between the nodes.
    /// </summary>
    [DataContract]
    public class PSContract : BaseCentralizationContract
    {
        [DataMember]
        public List<PerimeterSmtpServer> PerimeterSmtpServers { get; set; }

        [DataMember]
        public bool OnlySmtpServer { get; set; }
    }
}
