using System;

namespace MEC.Outlook.Core
{
    /// <summary>
    ///   The client access service refused the user's credentials.
    /// </summary>
    public class CredentialsException : Exception
    {
        public CredentialsException(string message) : base(message) { }
    }
}
