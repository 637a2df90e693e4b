using System.Runtime.Serialization;
using MEC.Configuration.Base.ContentFilteringRules;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries a keyword filtering subject entry between the nodes.
    /// </summary>
    [DataContract]
    public class KFSubjContract : BaseCentralizationContract
    {
        [DataMember]
        public CCSubject Subject { get; set; }
    }
}
