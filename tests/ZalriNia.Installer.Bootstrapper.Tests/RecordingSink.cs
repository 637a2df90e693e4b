/*
 * Implements the installer core that the bridge calls. Each notification or action becomes a line
 * in Calls and is passed to the static OnCall hook, through which tests play the user interface.
 * The constructor stores the instance in Last, so a test can read the sink the host created.
 * Before Initialize supplies a bridge, Plan, string variables and FormatString work locally on
 * Variables, which lets WizardTests use the sink with no engine; after it they go through the
 * bridge. Because Last and OnCall are static, the assembly turns off parallel tests.
 */
using System;
using System.Collections.Generic;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalriNia.Installer.Bootstrapper.Tests
{
    // Records each call as "Name arg…"; OnCall, set by a test, plays the user interface's part. Its engine
    // services go to the bridge once initialized, else to its own variables.
    public class RecordingSink : IBootstrapperBridgeSink
    {
        /// <summary>
        /// Most recently constructed sink; each construction replaces it.
        /// </summary>
        public static RecordingSink Last;
        /// <summary>
        /// The default does nothing, so the sink works without a hook.
        /// </summary>
        public static Action<RecordingSink, string> OnCall = (sink, call) => { };

        public readonly List<string> Calls = new List<string>();
        public readonly Dictionary<string, string> Variables = new Dictionary<string, string>();
        private IBootstrapperBridge _bridge;

        public RecordingSink()
        {
            Last = this;
        }

        /// <summary>
        /// Records under a lock on Calls, then runs the hook. A hook that calls Plan, Quit or
        /// Cancel records that line just after the one that triggered it, for example
        /// "BeginSilently" then "Plan Install".
        /// </summary>
        private void Note(string call)
        {
            lock (Calls)
            {
                Calls.Add(call);
            }
            OnCall(this, call);
        }

        /// <summary>
        /// Keeps the planned action and forwards it only when a bridge exists, so unit tests still
        /// see "Plan …" in Calls.
        /// </summary>
        public void Plan(LaunchAction launchAction) { PlannedAction = launchAction; Note("Plan " + launchAction); if (_bridge != null) _bridge.Plan(launchAction); }
        /// <summary>
        /// Quit and Cancel need a bridge, so they work only after Initialize.
        /// </summary>
        public void Quit(int exitCode = 0) { Note("Quit " + exitCode); _bridge.Quit(exitCode); }
        public void Cancel() { Note("Cancel"); _bridge.Cancel(); }
        /// <summary>
        /// Returns null when the variable is not set.
        /// </summary>
        public string GetStringVariable(string name) { string value; return TryGetStringVariable(name, out value) ? value : null; }
        public void SetStringVariable(string name, string value) { if (_bridge != null) _bridge.SetStringVariable(name, value); else Variables[name] = value; }
        public bool TryGetStringVariable(string name, out string value) { return _bridge != null ? _bridge.TryGetStringVariable(name, out value) : Variables.TryGetValue(name, out value); }
        /// <summary>
        /// Integer, version and condition calls always go to the bridge and need Initialize first.
        /// </summary>
        public long GetIntegerVariable(string name) { return _bridge.GetIntegerVariable(name); }
        public void SetIntegerVariable(string name, long value) { _bridge.SetIntegerVariable(name, value); }
        public bool TryGetIntegerVariable(string name, out long value) { return _bridge.TryGetIntegerVariable(name, out value); }
        public Version GetVersionVariable(string name) { return _bridge.GetVersionVariable(name); }
        /// <summary>
        /// Without a bridge only the [ProgramFilesFolder] token is replaced:
        /// "[ProgramFilesFolder]X" becomes "/opt/X".
        /// </summary>
        public string FormatString(string originalString) { return _bridge != null ? _bridge.FormatString(originalString) : originalString.Replace("[ProgramFilesFolder]", "/opt/"); }
        public bool EvaluateCondition(string condition) { return _bridge.EvaluateCondition(condition); }
        /// <summary>
        /// No package or related-bundle information is offered; both return null.
        /// </summary>
        public IWixPackageInfo Packages { get { return null; } }
        public DetectedBundle DetectedBundle { get { return null; } }
        public IBootstrapperLaunchConfiguration LaunchConfiguration { get; private set; }
        public LaunchAction PlannedAction { get; private set; }
        public string LicenseKeyArg { get; set; }

        public void NavigateToProgressView() { Note("NavigateToProgressView"); }
        /// <summary>
        /// Both final panes record the action and status; the restart value is not recorded.
        /// </summary>
        public void NavigateToSetupCompleteView(LaunchAction plannedAction, int status, ApplyRestart restart) { Note("NavigateToSetupCompleteView " + plannedAction + " " + status); }
        public void NavigateToSetupCancelledView(LaunchAction plannedAction, int status, ApplyRestart restart) { Note("NavigateToSetupCancelledView " + plannedAction + " " + status); }
        public void RegisterPackage(string packageId, PackageInformation packageInformation) { Note("RegisterPackage " + packageId + " " + packageInformation.DisplayName); }
        public void StartUserInterface(IBootstrapperLaunchConfiguration launchConfiguration) { Note("StartUserInterface"); }
        /// <summary>
        /// Keeps the launch configuration and records its mode and display level, e.g. "Start
        /// Install None".
        /// </summary>
        public void Start(IBootstrapperLaunchConfiguration launchConfiguration) { LaunchConfiguration = launchConfiguration; Note("Start " + launchConfiguration.Mode + " " + launchConfiguration.DisplayLevel); }
        /// <summary>
        /// Once the bridge is stored, the variable and format calls go to the engine instead of
        /// Variables.
        /// </summary>
        public void Initialize(IBootstrapperBridge bridge) { _bridge = bridge; Note("Initialize"); }
        public void BeginSilently(IBootstrapperLaunchConfiguration launchConfiguration) { Note("BeginSilently"); }
        public void BeginUserInteraction(IBootstrapperLaunchConfiguration launchConfiguration) { Note("BeginUserInteraction"); }
        public void NotifyPackageDetectionUpdate(string packageId, PackageState state) { Note("NotifyPackageDetectionUpdate " + packageId + " " + state); }
        public void NotifyDetectionOfRelatedMsiPackage(string packageId, RelatedPackageInfo relatedPackageInfo) { Note("NotifyDetectionOfRelatedMsiPackage " + packageId); }
        public void NotifyPackageExecution(string packageId) { Note("NotifyPackageExecution " + packageId); }
        public void NotifyMsiActionStart(string actionName, string description) { Note("NotifyMsiActionStart " + actionName + " " + description); }
        public void NotifyMsiActionData(string data0) { Note("NotifyMsiActionData " + data0); }
        public void NotifyFileInstallation(string name, int size, string destinationPath) { Note("NotifyFileInstallation " + name); }
        public void NotifyProgressUpdate(int overallPercentage, string packageId, int progressPercentage) { Note("NotifyProgressUpdate " + overallPercentage); }
        public void NotifyPayloadResolutionUpdate(string payloadId, string packageOrContainerId, string downloadSource, string localSource) { Note("NotifyPayloadResolutionUpdate " + payloadId); }
        public void NotifyEnvDetectionComplete(IBootstrapperLaunchConfiguration launchConfiguration) { Note("NotifyEnvDetectionComplete"); }
        public void NotifyEnvDetectionBegin() { Note("NotifyEnvDetectionBegin"); }
        public void Shutdown() { Note("Shutdown"); }
        public void Run() { Note("Run"); }
        public void ProcessPackageDetection(string packageId, PackageState state) { Note("ProcessPackageDetection " + packageId + " " + state); }
        public void ProcessBundleDetection(RelationType relationType, RelatedOperation operation, string detectedProductCode, Version detectedVersion) { Note("ProcessBundleDetection " + detectedProductCode); }
    }
}
