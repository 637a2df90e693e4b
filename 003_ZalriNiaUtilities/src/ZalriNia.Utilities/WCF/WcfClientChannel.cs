using System;
using System.ServiceModel;

namespace ZalriNia.Utilities.WCF
{
    /// <summary>
    /// A client channel of a channel factory that is closed when disposed, or aborted if it faulted or fails to close.
    /// </summary>
    public class WcfClientChannel<T> : IDisposable
    {
        public WcfClientChannel(T channel)
        {
            Channel = channel;
        }

        public T Channel { get; private set; }

        public void Dispose()
        {
            var communicationObject = Channel as ICommunicationObject;
            if (communicationObject == null)
                return;

            try
            {
                if (communicationObject.State == CommunicationState.Faulted)
                    communicationObject.Abort();
                else
                    communicationObject.Close();
            }
            catch (CommunicationException)
            {
                communicationObject.Abort();
            }
            catch (TimeoutException)
            {
                communicationObject.Abort();
            }
        }
    }

    public static class ChannelFactoryExtensions
    {
        /// <summary>
        /// Opens a client channel to the factory's endpoint.
        /// </summary>
        public static WcfClientChannel<T> GetClientChannel<T>(this ChannelFactory<T> factory)
        {
            return new WcfClientChannel<T>(factory.CreateChannel());
        }

        /// <summary>
        /// Opens a client channel to the given address.
        /// </summary>
        public static WcfClientChannel<T> GetClientChannel<T>(this ChannelFactory<T> factory, EndpointAddress address)
        {
            return new WcfClientChannel<T>(factory.CreateChannel(address));
        }
    }
}
