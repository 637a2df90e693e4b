using System.Runtime.Serialization;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// One page of a full download from the master.
    /// </summary>
    [DataContract]
    public class ChunkSize
    {
        [DataMember]
        public int PageNumber { get; set; }

        [DataMember]
        public int PageSize { get; set; }
    }
}
