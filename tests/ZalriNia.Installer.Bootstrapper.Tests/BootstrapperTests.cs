/*
 * Runs the bundle through a Host and checks startup, detection, install, uninstall, cancel and
 * modify by the sink's recorded calls and by the registry. Each test passes RunBundle a callback
 * that answers for the wizard. QuitWhenTheWizardBegins ends the run as soon as the wizard starts,
 * while Unattended plans an action and quits on the last pane. The constructor makes a fresh
 * bundle folder and deletes the uninstall and legal keys, so each test starts with the package
 * absent and no stored EULA version. Tests read the sink through the static RecordingSink.Last.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Burn;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using Xunit;

[assembly: BootstrapperApplication(typeof(ZalriNia.Installer.Bootstrapper.Tests.TestBootstrapper))]

namespace ZalriNia.Installer.Bootstrapper.Tests
{
    // The bootstrapper application of the tests' bundle: the product's bridge over a recording installer core
    // (the product's own core, InstallerCoreBase, needs WPF).
    public class TestBootstrapper : BootstrapperApplicationBridge<RecordingSink>
    {
    }

    // The bundle run by the Burn stand-in: the engine's calls go through the product's bridge to a recording core.
    public class BootstrapperTests
    {
        /// <summary>
        /// Package id the bundle registers and detects; the expected call strings are built from
        /// it.
        /// </summary>
        private const string Package = "LANDETROZalriNiaSpamTag.msi";
        /// <summary>
        /// Uninstall key whose presence the tests treat as the installed state: written by an
        /// install, removed by an uninstall or a rollback.
        /// </summary>
        private const string ProductKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{6A1D3C1E-54B1-4E8C-9D0B-0F2B8A7C1D12}";
        /// <summary>
        /// Key holding the stored EulaVersion that unattended acceptance compares with the command
        /// line.
        /// </summary>
        private const string LegalKey = @"SOFTWARE\LANDETRO\ZalriNia\Legal";

        /// <summary>
        /// Quits with code 0 at either wizard entry point, so the run covers only startup and
        /// detection.
        /// </summary>
        private static readonly Action<RecordingSink, string> QuitWhenTheWizardBegins = (sink, call) =>
        {
            if (call == "BeginSilently" || call == "BeginUserInteraction")
            {
                sink.Quit(0);
            }
        };

        // What the wizard does when run unattended: plans the planned action, quits on the last pane.
        private static Action<RecordingSink, string> Unattended(LaunchAction action, Action<RecordingSink, string> more = null)
        {
            // BeginSilently is where planning starts the apply phase. The pane calls carry the
            // action and status after their name, hence StartsWith. Quitting on either final pane
            // ends both completed and cancelled runs. `more` adds a test's own reaction, such as a
            // cancel.
            return (sink, call) =>
            {
                if (call == "BeginSilently") sink.Plan(action);
                if (call.StartsWith("NavigateToSetupCompleteView") || call.StartsWith("NavigateToSetupCancelledView")) sink.Quit(0);
                if (more != null) more(sink, call);
            };
        }

        // the folder the bundle is run from
        private readonly string _bundleFolder = Path.Combine(Path.GetTempPath(), "bundle-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Sets the static hook before the host builds the sink, so even Initialize reaches it.
        /// Adds a -log switch that writes into the bundle folder. The host runs on a worker task,
        /// so a bundle that never quits fails after 60 seconds with the calls so far, instead of
        /// hanging the run. Returns the host's exit code.
        /// </summary>
        private int RunBundle(Action<RecordingSink, string> userInterface, params string[] args)
        {
            RecordingSink.OnCall = userInterface;
            string source = Path.Combine(_bundleFolder, "bundle.exe");
            args = args.Concat(new[] { "-log", Path.Combine(_bundleFolder, "bundle.log") }).ToArray();
            var run = Task.Run(() => new Host().Run(args, source));
            Assert.True(run.Wait(TimeSpan.FromSeconds(60)), "the bundle did not quit: " + string.Join(" | ", RecordingSink.Last.Calls));
            return run.Result;
        }

        public BootstrapperTests()
        {
            Directory.CreateDirectory(_bundleFolder);
            // With false, DeleteSubKeyTree does not throw when the key is already absent.
            Registry.LocalMachine.DeleteSubKeyTree(ProductKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(LegalKey, false);
        }

        [Fact]
        public void StartupRegistersThePackagesTakesTheLicenceArgumentsAndDetects()
        {
            // The licence key is one argument despite its space. The expected order shows the
            // package registered before Start, -quiet giving Start mode Install and display level
            // None, and detection reporting Absent because the constructor removed the key.
            int exit = RunBundle(QuitWhenTheWizardBegins, "-quiet", "-license", "AB12 CD34", "AGREETOLICENSE=Yes");

            var sink = RecordingSink.Last;
            Assert.Equal(0, exit);
            Assert.Equal(new[]
            {
                "Initialize",
                "RegisterPackage " + Package + " LANDETRO ZalriNia SpamTag",
                "Start Install None",
                "NotifyEnvDetectionBegin",
                "ProcessPackageDetection " + Package + " Absent",
                "NotifyPackageDetectionUpdate " + Package + " Absent",
                "NotifyEnvDetectionComplete",
                "BeginSilently",
                "Quit 0",
                "Shutdown"
            }, sink.Calls);
            Assert.Equal("AB12 CD34", sink.LicenseKeyArg);
            // AGREETOLICENSE=Yes from the command line comes back as the EULA_ACCEPTED variable.
            Assert.Equal("Yes", sink.GetStringVariable("EULA_ACCEPTED"));
        }

        [Fact]
        public void InstallAppliesThePackageAndUninstallRemovesIt()
        {
            Assert.Equal(0, RunBundle(Unattended(LaunchAction.Install), "-quiet", "AGREETOLICENSE=Yes"));
            var calls = RecordingSink.Last.Calls;
            // SkipWhile and Take(8) cut out just the apply phase: execution, one MSI action,
            // progress 0, 50 and 100, then the complete pane with status 0.
            Assert.Equal(new[]
            {
                "Plan Install",
                "NavigateToProgressView",
                "NotifyPackageExecution " + Package,
                "NotifyMsiActionStart InstallFiles Copying new files",
                "NotifyProgressUpdate 0",
                "NotifyProgressUpdate 50",
                "NotifyProgressUpdate 100",
                "NavigateToSetupCompleteView Install 0"
            }, calls.SkipWhile(c => c != "Plan Install").Take(8));
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(ProductKey));

            // The second run detects the package as Present because the first run wrote the
            // uninstall key.
            Assert.Equal(0, RunBundle(Unattended(LaunchAction.Uninstall), "-uninstall", "-quiet"));
            calls = RecordingSink.Last.Calls;
            Assert.Contains("ProcessPackageDetection " + Package + " Present", calls);
            Assert.Contains("NotifyMsiActionStart RemoveFiles Removing files", calls);
            Assert.Contains("NavigateToSetupCompleteView Uninstall 0", calls);
            Assert.Null(Registry.LocalMachine.OpenSubKey(ProductKey));
        }

        [Fact]
        public void CancelDuringProgressRollsBackToTheCancelledPane()
        {
            // Cancels at the 50% progress update; the exit code of this run is not checked.
            RunBundle(Unattended(LaunchAction.Install, (sink, call) => { if (call == "NotifyProgressUpdate 50") sink.Cancel(); }),
                "-quiet", "AGREETOLICENSE=Yes");

            var calls = RecordingSink.Last.Calls;
            // The status is an HRESULT given as a signed int, hence the unchecked cast.
            Assert.Contains("NavigateToSetupCancelledView Install " + unchecked((int)0x80070642), calls);
            Assert.DoesNotContain(calls, c => c.StartsWith("NavigateToSetupCompleteView"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(ProductKey));
        }

        [Fact]
        public void ModifyThatRemovesThePlugInEndsOnTheCompletePane()
        {
            // Creating the key makes detection report the package present, so -modify runs; the
            // unattended wizard then plans Uninstall.
            Registry.LocalMachine.CreateSubKey(ProductKey).Close();

            Assert.Equal(0, RunBundle(Unattended(LaunchAction.Uninstall), "-modify", "-quiet"));

            Assert.Contains("NavigateToSetupCompleteView Uninstall 0", RecordingSink.Last.Calls);
            Assert.Null(Registry.LocalMachine.OpenSubKey(ProductKey));
        }

        /// <summary>
        /// Each case gives the expected exit code and whether Start was reached. A present
        /// AGREETOLICENSE, even No, lets the run start, and both -license and /license are
        /// accepted.
        /// </summary>
        [Theory]
        [InlineData(1, false, "-quiet", "-license")]                          // a licence switch without a key
        [InlineData(1, false, "-quiet", "/license", "K1")]                    // unattended without AGREETOLICENSE
        [InlineData(0, true, "-quiet", "/license", "K1", "AGREETOLICENSE=No")]
        [InlineData(0, true, "-uninstall", "-quiet")]                         // removal needs no agreement
        [InlineData(0, true)]                                                 // full UI: the licence pane asks
        public void UnattendedInstallNeedsTheAgreementOnItsCommandLine(int exit, bool started, params string[] args)
        {
            Assert.Equal(exit, RunBundle(QuitWhenTheWizardBegins, args));
            // Any line beginning "Start " means the core was started.
            Assert.Equal(started, RecordingSink.Last.Calls.Any(c => c.StartsWith("Start ")));
        }

        [Fact]
        public void UnattendedInstallAcceptsTheAgreementOfTheSameEulaVersion()
        {
            // With version 2 stored, EULA_CURRENT_VERSION=3 ends the unattended run with 1. A
            // matching 2 goes on and sets EULA_AUTOACCEPT and AGREETOLICENSE although neither was
            // passed.
            using (var legal = Registry.LocalMachine.CreateSubKey(LegalKey))
            {
                legal.SetValue("EulaVersion", "2");
            }

            Assert.Equal(1, RunBundle(QuitWhenTheWizardBegins, "-quiet", "EULA_CURRENT_VERSION=3"));
            Assert.Equal(0, RunBundle(QuitWhenTheWizardBegins, "-quiet", "EULA_CURRENT_VERSION=2"));
            var sink = RecordingSink.Last;
            Assert.Equal("1", sink.GetStringVariable("EULA_AUTOACCEPT"));
            Assert.Equal("Yes", sink.GetStringVariable("AGREETOLICENSE"));
        }

        [Fact]
        public void UnattendedFileBesideTheBundleSetsTheKeysOfItsBootstrapperSection()
        {
            Assert.Equal(0, RunBundle(QuitWhenTheWizardBegins, "-quiet", "/unattended", "AGREETOLICENSE=Yes"));   // no file: goes on

            // The same key in another section must be ignored, since only the Bootstrapper section
            // is read; both /unattended and -unattended are accepted.
            File.WriteAllText(Path.Combine(_bundleFolder, "unattended.ini"),
                "[Other]\r\nSERIAL_NUMBER=WRONG\r\n[Bootstrapper]\r\nINSTALLDIR=C:\\Program Files\\ZalriNia\r\n" +
                "SERIAL_NUMBER=AB12-CD34\r\nADMINISTRATOR_EMAIL=\r\nPROXY=10.0.0.1\r\n");
            Assert.Equal(0, RunBundle(QuitWhenTheWizardBegins, "-quiet", "-unattended", "AGREETOLICENSE=Yes"));

            var sink = RecordingSink.Last;
            Assert.Equal(@"C:\Program Files\ZalriNia", sink.GetStringVariable("INSTALLDIR"));
            Assert.Equal("AB12-CD34", sink.GetStringVariable("SERIAL_NUMBER"));
            // ADMINISTRATOR_EMAIL has an empty value and PROXY, though in the right section, is
            // not taken: neither becomes a variable.
            Assert.Null(sink.GetStringVariable("ADMINISTRATOR_EMAIL"));
            Assert.Null(sink.GetStringVariable("PROXY"));
        }
    }
}
