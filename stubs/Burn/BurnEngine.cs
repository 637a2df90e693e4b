// Stand-in for the WiX Burn engine: variables, log, and detect/plan/apply of the bundle's packages.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

namespace Burn
{
    /// <summary>
    /// The engine side of a bundle run. As in Burn, the bootstrapper application's requests (Detect, Plan, Apply,
    /// Quit) are queued and carried out on the engine's thread, which calls the application back.
    /// The packages are those of BootstrapperApplicationData.xml; a package is present while its entry
    /// (ProductCode, else package id) stands under the Uninstall key of HKLM, which installing writes and removing deletes.
    /// </summary>
    public class BurnEngine : IBootstrapperEngine
    {
        private const int E_NOTFOUND = unchecked((int)0x80070490);
        private const int E_MOREDATA = unchecked((int)0x800700EA);
        private const int DISP_E_TYPEMISMATCH = unchecked((int)0x80020005);
        private const int ERROR_INSTALL_USEREXIT = unchecked((int)0x80070642);
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        private class Package
        {
            public string Id;
            public string DisplayName;
            public string Key;
            public string Version;
            public PackageState State;
            public ActionState Execute;
        }

        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Package> _packages = new List<Package>();
        private readonly BlockingCollection<Action> _requests = new BlockingCollection<Action>();
        private readonly object _logSync = new object();
        private readonly string _log;
        private IBootstrapperApplication _application;
        private int _exitCode;
        private bool _quit;

        public BurnEngine(string applicationFolder, string originalSource, string log)
        {
            _log = log ?? Path.Combine(Path.GetTempPath(), "Burn_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log");
            _variables["WixBundleOriginalSource"] = originalSource;
            _variables["WixBundleLog"] = _log;

            var data = new XmlDocument();
            data.Load(Path.Combine(applicationFolder, "BootstrapperApplicationData.xml"));
            foreach (XmlElement package in data.GetElementsByTagName("WixPackageProperties"))
            {
                string productCode = package.GetAttribute("ProductCode");
                _packages.Add(new Package
                {
                    Id = package.GetAttribute("Package"),
                    DisplayName = package.GetAttribute("DisplayName"),
                    Key = UninstallKey + (productCode.Length > 0 ? productCode : package.GetAttribute("Package")),
                    Version = package.GetAttribute("Version")
                });
            }
        }

        public void SetVariable(string name, string value)
        {
            _variables[name] = value;
        }

        /// <summary>
        /// Starts the application and carries out its requests until it quits; returns its exit code.
        /// </summary>
        public int Run(IBootstrapperApplication application)
        {
            _application = application;
            Log(LogLevel.Standard, "Burn stand-in: " + _packages.Count + " package(s), log " + _log);
            application.OnStartup();

            foreach (Action request in _requests.GetConsumingEnumerable())
            {
                request();
                if (_quit)
                {
                    break;
                }
            }

            application.OnShutdown();
            Log(LogLevel.Standard, "Exit code: " + _exitCode);
            return _exitCode;
        }

        #region Requests

        public void Detect(IntPtr hwndParent)
        {
            _requests.Add(() =>
            {
                foreach (var package in _packages)
                {
                    // A package counts as present here only if a key named by its ProductCode or
                    // id exists under HKLM's Uninstall key; Burn's engine asks Windows Installer
                    // for the state of MSI packages instead.
                    using (var key = Registry.LocalMachine.OpenSubKey(package.Key))
                    {
                        package.State = key != null ? PackageState.Present : PackageState.Absent;
                    }
                }

                // No related bundles or MSI features are reported during detection here, while
                // Burn's engine also calls the application back for those.
                _application.OnDetectBegin(_packages.Any(p => p.State == PackageState.Present), _packages.Count);
                foreach (var package in _packages)
                {
                    _application.OnDetectPackageBegin(package.Id);
                    _application.OnDetectPackageComplete(package.Id, 0, package.State);
                }
                _application.OnDetectComplete(0);
            });
        }

        public void Plan(LaunchAction action)
        {
            _requests.Add(() =>
            {
                Log(LogLevel.Standard, "Plan: " + action);
                _application.OnPlanBegin(_packages.Count);
                foreach (var package in _packages)
                {
                    RequestState requested = Requested(action, package.State);
                    _application.OnPlanPackageBegin(package.Id, ref requested);

                    package.Execute = requested == RequestState.Present && package.State == PackageState.Absent ? ActionState.Install
                        : requested == RequestState.Absent && package.State == PackageState.Present ? ActionState.Uninstall
                        : requested == RequestState.Repair && package.State == PackageState.Present ? ActionState.Repair
                        : ActionState.None;
                    ActionState rollback = package.Execute == ActionState.Install ? ActionState.Uninstall
                        : package.Execute == ActionState.Uninstall ? ActionState.Install : ActionState.None;
                    _application.OnPlanPackageComplete(package.Id, 0, package.State, requested, package.Execute, rollback);
                }
                _application.OnPlanComplete(0);
            });
        }

        public void Apply(IntPtr hwndParent)
        {
            _requests.Add(() =>
            {
                int status = 0;
                if (_application.OnApplyBegin() == Result.Cancel)
                {
                    status = ERROR_INSTALL_USEREXIT;
                }
                else
                {
                    var executing = _packages.Where(p => p.Execute != ActionState.None).ToList();
                    var done = new List<Package>();
                    // No cache phase runs before executing, unlike Burn, which caches each
                    // package's payloads and reports that to the application first.
                    _application.OnExecuteBegin(executing.Count);
                    for (int i = 0; i < executing.Count && status == 0; i++)
                    {
                        var package = executing[i];
                        _application.OnExecutePackageBegin(package.Id, true);

                        string[] action = package.Execute == ActionState.Uninstall
                            ? new[] { "RemoveFiles", "Removing files", "File: [1], Directory: [9]" }
                            : new[] { "InstallFiles", "Copying new files", "File: [1],  Directory: [9],  Size: [6]" };
                        _application.OnExecuteMsiMessage(package.Id, InstallMessage.ActionStart, 0,
                            "Action " + DateTime.Now.ToString("HH:mm:ss") + ": " + action[0] + ". " + action[1], action.Length, action, 0);

                        // Progress is three fixed steps per package rather than Burn's real
                        // package progress: with 2 packages, the second reports overall
                        // (100+0)/2=50, then 75, then 100.
                        foreach (int percentage in new[] { 0, 50, 100 })
                        {
                            int overall = (i * 100 + percentage) / executing.Count;
                            if (_application.OnExecuteProgress(package.Id, percentage, overall) == Result.Cancel)
                            {
                                status = ERROR_INSTALL_USEREXIT;
                                break;
                            }
                        }

                        if (status == 0)
                        {
                            // No package is actually run. Installing or repairing writes only
                            // DisplayName and DisplayVersion under the Uninstall key, and removing
                            // deletes that key, whereas Burn runs the MSI or exe.
                            Execute(package, package.Execute);
                            done.Add(package);
                        }
                        _application.OnExecutePackageComplete(package.Id, status, ApplyRestart.None, 0);
                    }

                    // roll back what was done
                    if (status != 0)
                    {
                        foreach (var package in Enumerable.Reverse(done))
                        {
                            Execute(package, package.Execute == ActionState.Install ? ActionState.Uninstall
                                : package.Execute == ActionState.Uninstall ? ActionState.Install : ActionState.None);
                        }
                    }
                    _application.OnExecuteComplete(status);
                }

                Log(LogLevel.Standard, string.Format("Apply complete, result: 0x{0:X8}", status));
                _application.OnApplyComplete(status, ApplyRestart.None);
            });
        }

        public void Quit(int dwExitCode)
        {
            _requests.Add(() =>
            {
                _exitCode = dwExitCode;
                _quit = true;
            });
        }

        private static RequestState Requested(LaunchAction action, PackageState state)
        {
            switch (action)
            {
                case LaunchAction.Install:
                    return RequestState.Present;
                case LaunchAction.Uninstall:
                    return RequestState.Absent;
                case LaunchAction.Repair:
                    return RequestState.Repair;
                default:
                    return state == PackageState.Present ? RequestState.Present : RequestState.None;
            }
        }

        private void Execute(Package package, ActionState action)
        {
            Log(LogLevel.Standard, string.Format("Execute {0}: {1}", package.Id, action));
            if (action == ActionState.Uninstall)
            {
                Registry.LocalMachine.DeleteSubKeyTree(package.Key, false);
            }
            else if (action != ActionState.None)
            {
                using (var key = Registry.LocalMachine.CreateSubKey(package.Key))
                {
                    key.SetValue("DisplayName", package.DisplayName);
                    key.SetValue("DisplayVersion", package.Version);
                }
            }
        }

        #endregion

        #region Variables and log

        public void GetPackageCount(out int pcPackages)
        {
            pcPackages = _packages.Count;
        }

        public int GetVariableNumeric(string wzVariable, out long pllValue)
        {
            pllValue = 0;
            object value;
            if (!_variables.TryGetValue(wzVariable, out value))
            {
                return E_NOTFOUND;
            }
            if (value is long)
            {
                pllValue = (long)value;
                return 0;
            }
            return long.TryParse((string)value, NumberStyles.Integer, CultureInfo.InvariantCulture, out pllValue) ? 0 : DISP_E_TYPEMISMATCH;
        }

        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            object value;
            if (!_variables.TryGetValue(wzVariable, out value))
            {
                return E_NOTFOUND;
            }

            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (wzValue == IntPtr.Zero || pcchValue <= text.Length)
            {
                pcchValue = text.Length + 1;
                return E_MOREDATA;
            }

            Marshal.Copy((text + "\0").ToCharArray(), 0, wzValue, text.Length + 1);
            pcchValue = text.Length;
            return 0;
        }

        public void SetVariableNumeric(string wzVariable, long llValue)
        {
            _variables[wzVariable] = llValue;
        }

        public void SetVariableString(string wzVariable, IntPtr wzValue)
        {
            if (wzValue == IntPtr.Zero)
            {
                _variables.Remove(wzVariable);
            }
            else
            {
                _variables[wzVariable] = Marshal.PtrToStringUni(wzValue);
            }
        }

        /// <summary>
        /// [Name] becomes the variable's value (empty if unset), [\c] the character c.
        /// </summary>
        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut)
        {
            string formatted = Regex.Replace(wzIn ?? string.Empty, @"\[(\\.|[^\[\]]+)\]", match =>
            {
                string name = match.Groups[1].Value;
                object value;
                return name[0] == '\\' ? name.Substring(1)
                    : _variables.TryGetValue(name, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : string.Empty;
            });
            // wzOut is filled whatever its size, and the incoming pcchOut is ignored, unlike
            // Burn's engine, which returns E_MOREDATA when the buffer is too small.
            wzOut.Clear().Append(formatted);
            pcchOut = formatted.Length;
            return 0;
        }

        public void Log(LogLevel level, string wzMessage)
        {
            lock (_logSync)
            {
                File.AppendAllText(_log, string.Format("[{0:HH:mm:ss.fff}] {1}: {2}{3}", DateTime.Now, level, wzMessage, Environment.NewLine));
            }
        }

        #endregion

        #region Not used by the bootstrapper applications of this product

        /// <summary>
        /// These throw NotSupportedException, whereas Burn's engine implements them:
        /// EvaluateCondition evaluates a condition over the bundle's variables, and Elevate starts
        /// the elevated engine process.
        /// </summary>
        public int GetVariableVersion(string wzVariable, out long pqwValue) { throw new NotSupportedException(); }
        public void SetVariableVersion(string wzVariable, long qwValue) { throw new NotSupportedException(); }
        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotSupportedException(); }
        public void EvaluateCondition(string wzCondition, out bool pf) { throw new NotSupportedException(); }
        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) { throw new NotSupportedException(); }
        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) { throw new NotSupportedException(); }
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) { throw new NotSupportedException(); }
        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) { throw new NotSupportedException(); }
        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) { throw new NotSupportedException(); }
        public void CloseSplashScreen() { throw new NotSupportedException(); }
        public int Elevate(IntPtr hwndParent) { throw new NotSupportedException(); }
        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) { throw new NotSupportedException(); }

        #endregion
    }
}
