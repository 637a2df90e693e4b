/*
 * Sends a list of personal whitelist entries and the switch that turns the list on between nodes
 * as one data contract.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using MEC.Configuration.Base.ControlLists;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries the personal whitelist between the nodes.
    /// </summary>
    [DataContract]
    public class PWContract : BaseCentralizationContract
    {
        /// <summary>
        /// Has no initializer, so it stays null until a caller or the serializer sets it.
        /// </summary>
        [DataMember]
        public List<PersonalWhitelist> AllPersonalWhitelist { get; set; }

        [DataMember]
        public bool IsPersonalWhitelistEnabled { get; set; }
    }
}
