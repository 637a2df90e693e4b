using System;
using System.IO;
using System.Runtime.Serialization;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// What every multi-node message carries: the change's timestamps and the node that sent it.
    /// </summary>
    [DataContract]
    public class BaseCentralizationContract
    {
        public BaseCentralizationContract()
        {
            SenderMachineName = Environment.MachineName;
        }

        [DataMember]
        public DateTime NewUpdateDate { get; set; }

        [DataMember]
        public DateTime OldUpdateDate { get; set; }

        [DataMember]
        public string SenderMachineName { get; set; }

        /// <summary>
        /// Reads a stream member from where it stands, so that it travels as bytes.
        /// </summary>
        protected static byte[] ReadToEnd(Stream stream)
        {
            if (stream == null)
                return null;

            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
