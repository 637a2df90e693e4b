// Stand-in for the WiX Burn engine: burn.exe's start (the bundle's own command line).
using System;
using System.IO;
using System.Reflection;

namespace Burn
{
    public static class Program
    {
        /// <summary>
        /// As Burn's managed host does: the bootstrapper application runs in an application domain of its own folder
        /// (here the folder of this program), configured by its BootstrapperCore.config.
        /// </summary>
        public static int Main(string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            var setup = new AppDomainSetup
            {
                ApplicationBase = folder,
                ConfigurationFile = Path.Combine(folder, "BootstrapperCore.config")
            };
            AppDomain domain = AppDomain.CreateDomain("BootstrapperApplication", null, setup);
            var host = (Host)domain.CreateInstanceAndUnwrap(typeof(Host).Assembly.FullName, typeof(Host).FullName);
            return host.Run(args, Assembly.GetEntryAssembly().Location);
        }
    }
}
