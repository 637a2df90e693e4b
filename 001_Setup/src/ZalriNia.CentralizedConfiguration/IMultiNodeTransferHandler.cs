/*
 * Declares the call that hands one module's configuration change, as XML with its update time, to
 * a synchronized node; the slave variant also takes the previous timestamp.
 */
using MEC.Configuration.Base;
using System;

namespace ZalriNia.CentralizedConfiguration
{
    internal interface IMultiNodeTransferHandler
    {
        Boolean Invoke(CentralizationObj centralization
            , ISynchronizedConfiguration node
            , Module module
            , MultiNodeAction action
            , String xml, DateTime lastUpdate);

        Boolean InvokeOnSlave(CentralizationObj centralization
            , ISynchronizedConfiguration node
            , Module module
            , MultiNodeAction action
            , String xml, DateTime lastUpdate, DateTime prevTimeStamp);
    }
}
