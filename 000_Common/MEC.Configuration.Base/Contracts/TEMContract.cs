using System.IO;
using System.Runtime.Serialization;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries a mail template (its zip file) between the nodes.
    /// </summary>
    [DataContract]
    public class TEMContract : BaseCentralizationContract
    {
        [DataMember]
        public string TemplateName { get; set; }

        public Stream Template { get; set; }

        [DataMember]
        private byte[] TemplateData
        {
            get { return ReadToEnd(Template); }
            set { Template = value == null ? null : new MemoryStream(value); }
        }
    }
}
