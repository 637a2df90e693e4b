using System.Runtime.Serialization;
using MEC.Configuration.Base.ContentFilteringRules;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries a decompression engine rule between the nodes.
    /// </summary>
    [DataContract]
    public class DEContract : BaseCentralizationContract
    {
        [DataMember]
        public DecompressionEngine DecompressionRule { get; set; }
    }
}
