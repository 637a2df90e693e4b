/*
 * Declares setup through Init, which takes the transfer settings, a transfer manager and the
 * handlers for each module, plus a separate StartTimers call.
 */
using MEC.Configuration.Base;
using System.Collections.Generic;

namespace ZalriNia.CentralizedConfiguration
{
    internal interface IMultiNodeTransferTimerManager
    {
        void Init(MultiNodeTransfer multiNodeTransfer,
            IMultiNodeTransferManager multiNodeTransferManager,
            IDictionary<Module, IMultiNodeTransferHandler> transferHandlers);

        void StartTimers();
    }
}
