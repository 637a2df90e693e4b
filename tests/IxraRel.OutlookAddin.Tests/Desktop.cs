using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace IxraRel.OutlookAddin.Tests
{
    /// <summary>
    ///   WinForms under Mono needs an X display: without one, the tests start their own Xvfb.
    /// </summary>
    internal static class Desktop
    {
        private static Process xvfb;

        public static void Ensure()
        {
            if (xvfb != null || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
                return;
            int display = 90 + Process.GetCurrentProcess().Id % 100;
            xvfb = Process.Start(new ProcessStartInfo("Xvfb", ":" + display + " -nolisten tcp -screen 0 1024x768x24") { UseShellExecute = false });
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => xvfb.Kill();
            for (int i = 0; i < 100 && !File.Exists("/tmp/.X11-unix/X" + display); i++)
                Thread.Sleep(100);
            Environment.SetEnvironmentVariable("DISPLAY", ":" + display);
        }
    }
}
