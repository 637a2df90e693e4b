using System.Runtime.Serialization;
using MEC.Configuration.Base.GeneralSettings;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries the antispam settings between the nodes.
    /// </summary>
    [DataContract]
    public class AntispamContract : BaseCentralizationContract
    {
        [DataMember]
        public Antispam Antispam { get; set; }
    }
}
