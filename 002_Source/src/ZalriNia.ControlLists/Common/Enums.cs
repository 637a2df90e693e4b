/*
 * Defines a COM-visible struct that pairs an email string, marshalled as a BSTR, with a 32-bit
 * integer type code.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalriNia.ControlLists.Common
{
    [ComVisible(true)]
    [GuidAttribute("DFCE1995-229F-4AE8-ABDE-BB15CFC8841C")]
    public struct WildcardEntry
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string Email;

        [MarshalAs(UnmanagedType.I4)]
        public int Type;
    };
}
