/*
 * Builds and owns the NHibernate session factory for the SQL Server reporting backend, and opens
 * units of work on it. The factory is built only after MsSqlSchemaChecker accepts the database's
 * tables and columns. This happens either eagerly through InitializeBackend or lazily on the first
 * Open. Every connection goes through Connect, which opens a new SqlConnection and keeps the
 * failure notification state in step with the outcome.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using FluentNHibernate.Cfg.Db;
using NHibernate;
using ZalriNia.Logger;

namespace ZalriNia.Reporting
{
    /// <summary>
    /// Reporting backend on a Microsoft SQL Server database, which the installation made
    /// </summary>
    internal class MsSqlBasedReportingDalFactory : IReportingDataAccessLayerFactory
    {
        private static readonly ILoggerEx _log = LogManager.GetLogger("ReportWriter");
        private ISessionFactory _sessionFactory;

        public string ConnectionString { get; set; }

        void InitializeSessionFactory()
        {
            _log.Info("=============================================================================");
            _log.Info("---- Initializing Logging for ZalriNia.Reporting (Using MsSql) -----");
            _log.Info("=============================================================================");

            // A mismatched schema stops initialization with an exception. No session factory is
            // built, so the next Open tries again.
            if (!CheckDBSchema())
            {
                _log.Error("Microsoft SQL Server Database Schema IS NOT VALID");
                throw new ReportingSchemaDoesNotMatchException("Microsoft SQL Server Database Schema IS NOT VALID");
            }

            var configuration = MsSqlConfiguration.MsSql2005.ConnectionString(ConnectionString);
            _sessionFactory = InternalReportingDalData.Configuration.Database(configuration).BuildSessionFactory();
        }

        private bool CheckDBSchema()
        {
            var checker = new MsSqlSchemaChecker();
            using (var connection = Connect())
            {
                // The && skips the column check when a table is missing, and the using disposes
                // the check's connection.
                return checker.CheckForAllTables(connection.GetSchema("Tables"))
                    && checker.CheckSchema(new DataView(connection.GetSchema("Columns")));
            }
        }

        // The administrator is told once that the server can't be reached, and again only after it was reached.
        private SqlConnection Connect()
        {
            var connection = new SqlConnection(ConnectionString);
            try
            {
                connection.Open();
            }
            catch (SqlException ex)
            {
                // The failed connection is disposed here because the caller never receives it.
                connection.Dispose();
                _log.Error("Failed to connect to SQL Server: {0}", ex.Message);
                MsSqlNotification.SendNotification(ConnectionString);
                throw new MsSqlConnectionFailureException(ex);
            }

            MsSqlNotification.Set();
            return connection;
        }

        public void InitializeBackend()
        {
            InitializeSessionFactory();
        }

        public IReportingDataAccessLayer Open(bool stateless = false)
        {
            if (_sessionFactory == null)
                InitializeSessionFactory();

            // Each unit of work gets its own new connection, which it owns from here on;
            // ReportingDataAccessLayer closes it when disposed.
            var connection = Connect();
            if (stateless)
                return new ReportingStatelessDataAccessLayer(_sessionFactory, connection);
            return new ReportingDataAccessLayer(_sessionFactory, connection);
        }

        public void Dispose()
        {
            if (_sessionFactory != null)
            {
                // Close is skipped for a factory that is already closed, but Dispose still runs.
                if (!_sessionFactory.IsClosed)
                    _sessionFactory.Close();

                _sessionFactory.Dispose();
            }
        }
    }
}
