using System.Runtime.Serialization;
using MEC.Configuration.Base.ContentFilteringRules;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries a keyword filtering rule between the nodes.
    /// </summary>
    [DataContract]
    public class KFContract : BaseCentralizationContract
    {
        [DataMember]
        public ContentChecking ContentRule { get; set; }
    }
}
