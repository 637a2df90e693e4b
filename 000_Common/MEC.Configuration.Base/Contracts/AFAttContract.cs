using System.Runtime.Serialization;
using MEC.Configuration.Base.ContentFilteringRules;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries an attachment filtering attachment entry between the nodes.
    /// </summary>
    [DataContract]
    public class AFAttContract : BaseCentralizationContract
    {
        [DataMember]
        public AFAttachment Attachment { get; set; }
    }
}
