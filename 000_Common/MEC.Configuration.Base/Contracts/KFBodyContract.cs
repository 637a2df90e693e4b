using System.Runtime.Serialization;
using MEC.Configuration.Base.ContentFilteringRules;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries a keyword filtering body entry between the nodes.
    /// </summary>
    [DataContract]
    public class KFBodyContract : BaseCentralizationContract
    {
        [DataMember]
        public CCBody Body { get; set; }
    }
}
