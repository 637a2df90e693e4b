using System.Runtime.Serialization;
using MEC.Configuration.Base.HtmlSanitizer;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries the HTML sanitizer settings between the nodes.
    /// </summary>
    [DataContract]
    public class HtmlSanitizerObjContract : BaseCentralizationContract
    {
        [DataMember]
        public HtmlSanitizerObj SanitizerOptions { get; set; }
    }
}
