/*
 * Sends the GlobalWhitelist entries and the enabled flag in one DataContract message, so a list
 * change and the switch travel together with the base timestamps.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using MEC.Configuration.Base.ControlLists;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries the global whitelist between the nodes.
    /// </summary>
    [DataContract]
    public class GWContract : BaseCentralizationContract
    {
        [DataMember]
        public List<GlobalWhitelist> AllGlobalWhitelist { get; set; }

        [DataMember]
        public bool IsGlobalWhitelistEnabled { get; set; }
    }
}
