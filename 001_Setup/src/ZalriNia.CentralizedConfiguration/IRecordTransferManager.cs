/*
 * Declares one operation that takes a DataTable of transfer rows, the master node, the
 * centralization settings and a handler for each module.
 */
using MEC.Configuration.Base;
using System.Collections.Generic;
using System.Data;

namespace ZalriNia.CentralizedConfiguration
{
    internal interface IRecordTransferManager
    {
        void TransferRecords(DataTable dtTransfers,
            ISynchronizedConfiguration master,
            CentralizationObj centeralizationSettings,
            IDictionary<Module, IMultiNodeTransferHandler> transferHandlers);
    }
}
