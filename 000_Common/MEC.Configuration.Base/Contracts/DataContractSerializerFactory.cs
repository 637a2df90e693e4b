using System;
using System.Collections.Concurrent;
using System.Runtime.Serialization;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// One DataContractSerializer per type, for the transfer rows written and read by the nodes.
    /// </summary>
    public static class DataContractSerializerFactory
    {
        private static readonly ConcurrentDictionary<Type, DataContractSerializer> _serializers = new ConcurrentDictionary<Type, DataContractSerializer>();

        public static DataContractSerializer GetSerializer(Type type)
        {
            return _serializers.GetOrAdd(type, t => new DataContractSerializer(t));
        }
    }
}
