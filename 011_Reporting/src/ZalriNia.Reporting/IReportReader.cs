using System;
using System.Collections.Generic;

namespace ZalriNia.Reporting
{
    /// <summary>
    /// Reads report entries from a reporting backend for transfer, and deletes the transferred ones
    /// </summary>
    public interface IReportReader : IDisposable
    {
        void Setup(Action<IReportReaderConfiguration> config);

        List<ReportEntryWrapper> GetFirstReportEntries(int count, bool stateless = true);

        void DeleteTransferredReportEntry(ReportEntryWrapper entryWrapper);

        void DeleteTransferredReportEntries(IEnumerable<ReportEntryWrapper> entries);
    }

    public interface IReportReaderConfiguration
    {
        void UseBackendFactory(IReportingDataAccessLayerFactory factory);
    }
}
