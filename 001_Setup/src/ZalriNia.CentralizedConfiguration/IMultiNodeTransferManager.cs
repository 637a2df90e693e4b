/*
 * Declares a single operation that runs transfers, using a handler looked up for each module.
 */
using MEC.Configuration.Base;
using System.Collections.Generic;

namespace ZalriNia.CentralizedConfiguration
{
    internal interface IMultiNodeTransferManager
    {
        void ExecuteTransfers(IDictionary<Module, IMultiNodeTransferHandler> transferHandlers);
    }
}
