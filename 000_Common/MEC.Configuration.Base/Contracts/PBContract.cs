/*
 * Sends a list of personal blacklist entries and the switch that turns the list on between nodes
 * as one data contract.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using MEC.Configuration.Base.ControlLists;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries the personal blacklist between the nodes.
    /// </summary>
    [DataContract]
    public class PBContract : BaseCentralizationContract
    {
        /// <summary>
        /// Has no initializer, so it stays null until a caller or the serializer sets it.
        /// </summary>
        [DataMember]
        public List<PersonalBlacklist> AllPersonalBlacklist { get; set; }

        [DataMember]
        public bool IsPersonalBlacklistEnabled { get; set; }
    }
}
