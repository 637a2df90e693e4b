/*
 * Exception that carries another exception as its inner exception and has an empty message.
 */
using System;

namespace MEC.ReportingActivity
{
    public class ReportingActivityException : Exception
    {
        public ReportingActivityException(Exception internalException)
            : base(string.Empty, internalException)
        { }
    }
}
