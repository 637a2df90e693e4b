using System.Runtime.Serialization;
using MEC.Configuration.Base.GeneralSettings;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries the auto-update settings between the nodes.
    /// </summary>
    [DataContract]
    public class AutoupdateContract : BaseCentralizationContract
    {
        [DataMember]
        public Autoupdate Autoupdate { get; set; }
    }
}
