/*
 * Contract for writing report entries. Setup receives a configuration callback through which a
 * backend factory is chosen, and Write takes either one entry or a sequence of entries.
 */
using System;
using System.Collections.Generic;

namespace ZalriNia.Reporting
{
    /// <summary>
    /// Writes report entries to a reporting backend
    /// </summary>
    public interface IReportWriter
    {
        void Setup(Action<IReportWriterConfiguration> config);

        void Write(ReportEntry entry);

        void Write(IEnumerable<ReportEntry> entries);
    }

    public interface IReportWriterConfiguration
    {
        void UseBackendFactory(IReportingDataAccessLayerFactory factory);
    }
}
