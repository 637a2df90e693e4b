/*
 * Sends a ticket certificate between nodes: its id and properties go as data members, and the
 * certificate stream goes as bytes through a private property.
 */
using System.IO;
using System.Runtime.Serialization;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// Carries a ticket certificate and its properties between the nodes.
    /// </summary>
    [DataContract]
    public class TMContract : BaseCentralizationContract
    {
        [DataMember]
        public string CertificateID { get; set; }

        [DataMember]
        public TMCertificateProps Properties { get; set; }

        /// <summary>
        /// Not a data member itself; only CertificateData carries its content.
        /// </summary>
        public Stream Certificate { get; set; }

        [DataMember]
        private byte[] CertificateData
        {
            get { return ReadToEnd(Certificate); }
            // A null byte array leaves Certificate null rather than an empty stream.
            set { Certificate = value == null ? null : new MemoryStream(value); }
        }
    }
}
