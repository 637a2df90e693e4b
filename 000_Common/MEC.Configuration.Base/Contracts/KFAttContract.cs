using System.Runtime.Serialization;
using MEC.Configuration.Base.ContentFilteringRules;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries a keyword filtering attachment entry between the nodes.
    /// </summary>
    [DataContract]
    public class KFAttContract : BaseCentralizationContract
    {
        [DataMember]
        public CCAttachment Attachment { get; set; }
    }
}
