using System.Runtime.Serialization;
using MEC.Configuration.Base.ContentFilteringRules;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries a keyword filtering rule user between the nodes.
    /// </summary>
    [DataContract]
    public class KFUserContract : BaseCentralizationContract
    {
        [DataMember]
        public RuleUsers User { get; set; }
    }
}
