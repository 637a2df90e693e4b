using System.Runtime.Serialization;
using MEC.Configuration.Base.GeneralSettings;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries the general settings between the nodes.
    /// </summary>
    [DataContract]
    public class GeneralSettingsSyncContract : BaseCentralizationContract
    {
        [DataMember]
        public GeneralSettingsSync GeneralSettingsSync { get; set; }
    }
}
