/*
 * A plain data holder that groups one transfer's module, action, both timestamps, destination, XML
 * payload and centralization settings, with no logic of its own.
 */
using MEC.Configuration.Base;
using System;

namespace ZalriNia.CentralizedConfiguration
{
    public class TransferModel
    {
        public Module Module { get; set; }
        public MultiNodeAction Action { get; set; }
        public DateTime LastUpdate { get; set; }
        public String Destination { get; set; }
        public DateTime PrevTimestamp { get; set; }
        public String XML { get; set; }
        public CentralizationObj CentralizationSettings { get; set; }
    }
}
