/*
 * Sends the GlobalBlacklist entries and the enabled flag in one DataContract message, so a list
 * change and the switch travel together with the base timestamps.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using MEC.Configuration.Base.ControlLists;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries the global blacklist between the nodes.
    /// </summary>
    [DataContract]
    public class GBContract : BaseCentralizationContract
    {
        [DataMember]
        public List<GlobalBlacklist> AllGlobalBlacklist { get; set; }

        [DataMember]
        public bool IsGlobalBlacklistEnabled { get; set; }
    }
}
