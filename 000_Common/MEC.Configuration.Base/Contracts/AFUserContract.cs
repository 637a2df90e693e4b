using System.Runtime.Serialization;
using MEC.Configuration.Base.ContentFilteringRules;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries an attachment filtering rule user between the nodes.
    /// </summary>
    [DataContract]
    public class AFUserContract : BaseCentralizationContract
    {
        [DataMember]
        public RuleUsers User { get; set; }
    }
}
