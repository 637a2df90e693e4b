using System;
using System.Runtime.InteropServices;

namespace ZalriNia.Utilities.Identity
{
    /// <summary>
    /// Checks of the access token of the calling thread (or process).
    /// </summary>
    public static class Authorization
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CheckTokenMembership(IntPtr tokenHandle, byte[] sid, out bool isMember);

        /// <summary>
        /// Tells if the SID (binary form) is enabled in the caller's token; false if the check itself failed
        /// (Marshal.GetLastWin32Error() then says why).
        /// </summary>
        public static bool TryCheckTokenMembership(byte[] sid, out bool isMember)
        {
            return CheckTokenMembership(IntPtr.Zero, sid, out isMember);
        }
    }
}
