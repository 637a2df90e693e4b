/*
 * Checks whether a native function can be called by looking up a module that is already loaded in
 * this process and asking it for the function's address.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalriNia.Utilities.NativeWrappers
{
    public static class DllHelper
    {
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetModuleHandle(string moduleName);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetProcAddress(IntPtr module, string procName);

        /// <summary>
        /// Returns true if the loaded module exports the function.
        /// </summary>
        public static bool DoesWin32MethodExist(string moduleName, string methodName)
        {
            IntPtr module = GetModuleHandle(moduleName);
            // GetModuleHandle loads nothing, so a module not yet loaded gives false, and the &&
            // keeps a zero handle from reaching GetProcAddress.
            return module != IntPtr.Zero && GetProcAddress(module, methodName) != IntPtr.Zero;
        }
    }
}
