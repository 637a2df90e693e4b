using System.Runtime.InteropServices;

namespace ZalriNia.Utilities.NativeWrappers.ScanEngine.Antispam
{
    /// <summary>
    /// The antispam scan engine coclass, created with <c>new ScanEngine()</c>.
    /// </summary>
    [ComImport, Guid("59AEEE6A-9AD1-4D97-844E-0C16F57B355E"), CoClass(typeof(ScanEngineClass))]
    public interface ScanEngine : IScanEngine
    {
    }
}

namespace ZalriNia.Utilities.NativeWrappers.ScanEngine.Malware
{
    /// <summary>
    /// The malware scan engine coclass, created with <c>new ScanEngine()</c>.
    /// </summary>
    [ComImport, Guid("BF1F2D3D-97EB-4495-83F4-3D63A86E3BA7"), CoClass(typeof(ScanEngineClass))]
    public interface ScanEngine : IScanEngine
    {
    }
}
