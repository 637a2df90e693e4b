// Stand-in for the WiX Burn engine: its command line and the loading of the bootstrapper application.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Burn
{
    /// <summary>
    /// Reads Burn's own switches (-quiet/-silent/-q/-s, -passive, -uninstall, -repair, -modify, -norestart, -log file);
    /// NAME=value sets a variable; everything but Burn's switches goes on to the bootstrapper application's command line.
    /// </summary>
    public class Host : MarshalByRefObject
    {
        // BOOTSTRAPPER_COMMAND as the native engine passes it
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeCommand
        {
            public LaunchAction action;
            public Display display;
            public Restart restart;
            [MarshalAs(UnmanagedType.LPWStr)] public string wzCommandLine;
            public int nCmdShow;
            public ResumeType resume;
            public IntPtr hwndSplashScreen;
            public RelationType relation;
            [MarshalAs(UnmanagedType.Bool)] public bool passthrough;
            [MarshalAs(UnmanagedType.LPWStr)] public string wzLayoutDirectory;
        }

        /// <summary>
        /// Runs the bootstrapper application of this application domain's configuration; returns the exit code it quits with.
        /// </summary>
        public int Run(string[] args, string originalSource)
        {
            // Resume, relation, splash screen and layout directory keep their zero values. Burn
            // fills them when resuming after a restart, running for a related bundle, showing a
            // splash screen or laying out.
            var native = new NativeCommand { action = LaunchAction.Install, display = Display.Full, restart = Restart.Prompt, nCmdShow = 1 };
            var baArgs = new List<string>();
            var variables = new Dictionary<string, string>();
            string log = null;

            for (int i = 0; i < args.Length; i++)
            {
                // -layout is not one of the switches here, so it goes to the application's command
                // line, while Burn takes it as its own switch.
                switch (args[i].TrimStart('-', '/').ToLowerInvariant())
                {
                    case "q": case "quiet": case "s": case "silent": native.display = Display.None; break;
                    case "passive": native.display = Display.Passive; break;
                    case "uninstall": native.action = LaunchAction.Uninstall; break;
                    case "repair": native.action = LaunchAction.Repair; break;
                    case "modify": native.action = LaunchAction.Modify; break;
                    case "norestart": native.restart = Restart.Never; break;
                    case "l": case "log": log = args[++i]; break;
                    default:
                        int equals = args[i].IndexOf('=');
                        if (equals > 0)
                        {
                            variables[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
                        }
                        baArgs.Add(args[i]);
                        break;
                }
            }
            native.wzCommandLine = string.Join(" ", baArgs.Select(Quote));

            var engine = new BurnEngine(AppDomain.CurrentDomain.BaseDirectory, originalSource, log);
            foreach (var variable in variables)
            {
                engine.SetVariable(variable.Key, variable.Value);
            }

            Command command;
            IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeCommand)));
            try
            {
                Marshal.StructureToPtr(native, buffer, false);
                command = (Command)Marshal.PtrToStructure(buffer, typeof(Command));
                Marshal.DestroyStructure(buffer, typeof(NativeCommand));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            IBootstrapperApplication application = new BootstrapperApplicationFactory().Create(engine, ref command);
            return engine.Run(application);
        }

        // Quoted the way CommandLineToArgvW reads it back
        private static string Quote(string arg)
        {
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return arg;
            }

            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
                backslashes = 0;
            }
            return quoted.Append('\\', backslashes * 2).Append('"').ToString();
        }
    }
}
