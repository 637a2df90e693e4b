using System;
using System.Runtime.InteropServices;

namespace ZalriNia.Utilities.NativeWrappers
{
    public static class NativeProcess
    {
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        private static extern bool IsWow64Process(IntPtr process, out bool wow64Process);

        /// <summary>
        /// Returns true if this process is a 32-bit process running on a 64-bit operating system.
        /// </summary>
        public static bool IsWow64Process()
        {
            bool wow64;
            return IsWow64Process(GetCurrentProcess(), out wow64) && wow64;
        }
    }
}
