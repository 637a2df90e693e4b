/*
 * Builds the net.tcp address of a node's Configuration service, adding the port only when one is
 * set.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace ZalriNia.CentralizedConfiguration
{
    internal static class ClientHelpers
    {
        internal static EndpointAddress GetEndpoint(Node n)
        {
            string endpoint;
            if (n.Port == 0)
            {
                endpoint = String.Format("net.tcp://{0}/Configuration", n.Host);
            }
            else
            {
                endpoint = String.Format("net.tcp://{0}:{1}/Configuration", n.Host, n.Port);
            }

            return new EndpointAddress(new Uri(endpoint), new DnsEndpointIdentity("LANDETROZalriNia"));
        }
    }
}
