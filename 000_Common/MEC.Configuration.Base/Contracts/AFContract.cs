using System.Runtime.Serialization;
using MEC.Configuration.Base.ContentFilteringRules;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries an attachment filtering rule between the nodes.
    /// </summary>
    [DataContract]
    public class AFContract : BaseCentralizationContract
    {
        [DataMember]
        public AttachmentFiltering AttachmentRule { get; set; }
    }
}
