using System;

namespace ZalriNia.Reporting
{
    /// <summary>
    /// A reporting backend: prepares its database and opens access layers on it.
    /// </summary>
    public interface IReportingDataAccessLayerFactory : IDisposable
    {
        /// <summary>
        /// Creates, checks and upgrades the database, and builds the session factory
        /// </summary>
        void InitializeBackend();

        /// <summary>
        /// Opens a data access layer on a new connection
        /// </summary>
        /// <param name="stateless">true for a stateless session, where the backend has one</param>
        IReportingDataAccessLayer Open(bool stateless = false);
    }
}
