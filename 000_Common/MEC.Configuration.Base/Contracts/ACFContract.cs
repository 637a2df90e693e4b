using System.Runtime.Serialization;
using MEC.Configuration.Base.ContentFilteringRules;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries an advanced content filtering rule between the nodes.
    /// </summary>
    [DataContract]
    public class ACFContract : BaseCentralizationContract
    {
        [DataMember]
        public AdvancedFiltering AdvancedRule { get; set; }
    }
}
