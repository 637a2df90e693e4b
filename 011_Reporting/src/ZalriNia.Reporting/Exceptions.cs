/*
 * Defines the reporting backend's exception hierarchy, rooted in ReportingBackendException, so
 * catching that type covers every case below. SQL Server connection failures derive from the
 * not-found type, so a handler for a missing backend also catches them. Constructors chain through
 * this(...) to supply fixed messages and a null inner exception.
 */
using System;

namespace ZalriNia.Reporting
{
    public class Exceptions
    {
    }

    public class ReportingBackendException : Exception
    {
        public ReportingBackendException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Supplies a generic message and no inner exception, so Message never falls back to the
        /// framework default.
        /// </summary>
        public ReportingBackendException() : this("Unknown error on backend", null)
        {
        }

        public ReportingBackendException(string message) : this(message, null)
        {
        }
    }

    public class ReportingBackendNotFoundException : ReportingBackendException
    {
        public ReportingBackendNotFoundException(string message, Exception e) : base(message, e)
        {
        }

        public ReportingBackendNotFoundException(string message) : this(message, null)
        {
        }
    }

    public class MsSqlConnectionFailureException : ReportingBackendNotFoundException
    {
        public MsSqlConnectionFailureException(Exception e)
            : base("Failed to connect to Microsoft SQL Server Database", e)
        {
        }

        /// <summary>
        /// The message stays the fixed SQL Server text; only the inner exception is left null.
        /// </summary>
        public MsSqlConnectionFailureException() : this(null)
        {
        }
    }

    public class ReportingSchemaDoesNotMatchException : ReportingBackendException
    {
        public ReportingSchemaDoesNotMatchException(string message) : base(message)
        {
        }

        public ReportingSchemaDoesNotMatchException()
            : this("Schema of backend does not match, reporting won't run")
        {
        }
    }

    public class ReportingBackendFailedInsertion : ReportingBackendException
    {
        public ReportingBackendFailedInsertion(string message, Exception e) : base(message, e)
        {
        }

        public ReportingBackendFailedInsertion(string message) : this(message, null)
        {
        }
    }

    public class ReportingBackendDuplicateInsertion : ReportingBackendException
    {
        /// <summary>
        /// Sole constructor, so every duplicate-insertion error carries an explicit message and
        /// inner exception argument.
        /// </summary>
        public ReportingBackendDuplicateInsertion(string message, Exception e) : base(message, e)
        {
        }
    }
}
