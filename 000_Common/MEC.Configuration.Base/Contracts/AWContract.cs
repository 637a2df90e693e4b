/*
 * Sends the AutoWhitelist entries and three settings values in one DataContract message, so every
 * add, delete, update or paged download carries the flags and MaxNumberOfEntries along with the
 * list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using MEC.Configuration.Base.ControlLists;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries the auto-whitelist and its settings between the nodes.
    /// </summary>
    [DataContract]
    public class AWContract : BaseCentralizationContract
    {
        [DataMember]
        public List<AutoWhitelist> AllAutoWhitelist { get; set; }

        [DataMember]
        public bool IsAutoWhitelistEnabled { get; set; }

        [DataMember]
        public bool IsAutoWhitelistAutoPopulated { get; set; }

        [DataMember]
        public int MaxNumberOfEntries { get; set; }
    }
}
