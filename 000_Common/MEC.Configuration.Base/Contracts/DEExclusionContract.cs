using System.Runtime.Serialization;
using MEC.Configuration.Base.ContentFilteringRules;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries a decompression engine exclusion between the nodes.
    /// </summary>
    [DataContract]
    public class DEExclusionContract : BaseCentralizationContract
    {
        [DataMember]
        public DEExclusion Exclusion { get; set; }
    }
}
