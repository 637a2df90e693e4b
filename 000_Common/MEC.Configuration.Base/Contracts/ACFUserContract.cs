using System.Runtime.Serialization;
using MEC.Configuration.Base.ContentFilteringRules;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries an advanced content filtering rule user between the nodes.
    /// </summary>
    [DataContract]
    public class ACFUserContract : BaseCentralizationContract
    {
        [DataMember]
        public RuleUsers User { get; set; }
    }
}
