using System;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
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
            if (Type.GetType("Mono.Runtime") != null)
                return new WcfClientChannel<T>((T)new CallChannel<T>(factory.Endpoint).GetTransparentProxy());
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

    /// <summary>
    /// Under Mono a streamed net.tcp channel carries one request, and closing it closes its factory:
    /// each call goes over a channel of its own from a factory of its own for the endpoint.
    /// </summary>
    internal class CallChannel<T> : RealProxy
    {
        private readonly System.ServiceModel.Description.ServiceEndpoint _endpoint;

        public CallChannel(System.ServiceModel.Description.ServiceEndpoint endpoint) : base(typeof(T))
        {
            _endpoint = endpoint;
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var factory = new ChannelFactory<T>(_endpoint);
            try
            {
                var channel = new WcfClientChannel<T>(factory.CreateChannel());
                using (channel)
                    return new ReturnMessage(call.MethodBase.Invoke(channel.Channel, call.Args), null, 0, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException ex)
            {
                return new ReturnMessage(ex.InnerException, call);
            }
            finally
            {
                factory.Abort();
            }
        }
    }
}
