using System.Runtime.Serialization;
using MEC.Configuration.Base.GeneralSettings;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries the plugin group settings between the nodes.
    /// </summary>
    [DataContract]
    public class PluginGroupContract : BaseCentralizationContract
    {
        [DataMember]
        public PluginGroup PluginGroup { get; set; }
    }
}
