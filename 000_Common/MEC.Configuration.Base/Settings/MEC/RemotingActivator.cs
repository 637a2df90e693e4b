using System;
using System.Runtime.Remoting;

namespace MEC
{
    /// <summary>
    /// Returns the remote object that the calling process's remoting configuration names for a type
    /// (a &lt;client&gt;&lt;wellknown type="…" url="…"/&gt; entry, loaded by RemotingConfiguration.Configure).
    /// </summary>
    public class RemotingActivator
    {
        public object GetObject(Type type)
        {
            foreach (WellKnownClientTypeEntry entry in RemotingConfiguration.GetRegisteredWellKnownClientTypes())
            {
                if (entry.ObjectType == type)
                    return Activator.GetObject(type, entry.ObjectUrl);
            }
            throw new RemotingException(string.Format("The remoting configuration names no object for type {0}", type.FullName));
        }
    }
}
