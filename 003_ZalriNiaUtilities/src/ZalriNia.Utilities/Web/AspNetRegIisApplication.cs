/*
 * Builds paths to the ASP.NET 4 files in the Framework64 or Framework v4.0.30319 folder, chosen by
 * Environment.Is64BitOperatingSystem(), and runs aspnet_regiis.exe from there.
 */
using System.Diagnostics;
using System.IO;
using ZalriNia.Logger;

namespace ZalriNia.Utilities.Web
{
    /// <summary>
    /// The ASP.NET 4 registration tool (aspnet_regiis.exe) and the ASP.NET 4 files IIS loads,
    /// under %windir%\Microsoft.NET in the framework folder of the operating system's bitness.
    /// </summary>
    internal static class AspNetRegIisApplication
    {
        private static readonly ILogger Log = LogManager.GetLogger("ZalriNia.Utilities");

        /// <summary>
        /// The result is relative, for example Framework64\v4.0.30319 when the check is true.
        /// </summary>
        private static string FrameworkBasePath
        {
            get { return Path.Combine(Environment.Is64BitOperatingSystem() ? "Framework64" : "Framework", "v4.0.30319"); }
        }

        /// <summary>
        /// Returns only a relative path, such as Framework64\v4.0.30319\aspnet_filter.dll, with no
        /// Windows or Microsoft.NET folder in front.
        /// </summary>
        public static string GetAspNetFilterBasePath()
        {
            return Path.Combine(FrameworkBasePath, "aspnet_filter.dll");
        }

        public static string GetAspNetIsapiBasePath()
        {
            return Path.Combine(FrameworkBasePath, "aspnet_isapi.dll");
        }

        public static void Run(string arguments)
        {
            // The tool's full path is the Windows folder, then Microsoft.NET, then
            // FrameworkBasePath.
            var processInfo = new ProcessStartInfo
                {
                    FileName = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows),
                        "Microsoft.NET", FrameworkBasePath, "aspnet_regiis.exe"),
                    Arguments = arguments,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

            Log.Info("Running [{0} {1}]", processInfo.FileName, arguments);
            // Blocks until the tool exits; a non-zero exit code is only logged, not thrown.
            using (var process = Process.Start(processInfo))
            {
                process.WaitForExit();
                Log.Info("aspnet_regiis exited with [{0}]", process.ExitCode);
            }
        }
    }
}
