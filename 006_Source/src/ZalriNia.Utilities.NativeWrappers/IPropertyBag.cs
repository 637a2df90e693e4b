using System.Runtime.InteropServices;

namespace ZalriNia.Utilities.NativeWrappers
{
    /// <summary>
    /// The OLE property bag through which the native engines read and write their named settings.
    /// </summary>
    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPropertyBag
    {
        void Read([In, MarshalAs(UnmanagedType.LPWStr)] string pszPropName, out object pVar, [In] IErrorLog pErrorLog);

        void Write([In, MarshalAs(UnmanagedType.LPWStr)] string pszPropName, [In] ref object pVar);
    }
}
