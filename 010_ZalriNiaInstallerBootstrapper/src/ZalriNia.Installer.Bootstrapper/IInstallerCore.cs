/*
 * Central contract of the bootstrapper. It repeats each engine operation of IBootstrapperBridge,
 * so code that holds the core can plan, quit and use variables without the bridge. It also exposes
 * package information, the detected bundle, the launch configuration, the planned action and a
 * settable license key argument. The Notify methods are the inbound path for engine events such as
 * detection, MSI action data, file installation, payload resolution and progress. The NavigateTo
 * methods and StartUserInterface move the user interface along, and BeginSilently and
 * BeginUserInteraction both take the launch configuration.
 */
using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ZalriNia.Installer.Bootstrapper
{
    public interface IInstallerCore
    {
		void Plan(LaunchAction launchAction);
		void Quit(int exitCode = 0);
		void Cancel();
		string GetStringVariable(string name);
		void SetStringVariable(string name, string value);
		bool TryGetStringVariable(string name, out string value);
		long GetIntegerVariable(string name);
		void SetIntegerVariable(string name, long value);
		bool TryGetIntegerVariable(string name, out long value);
		Version GetVersionVariable(string name);
		string FormatString(string originalString);
		bool EvaluateCondition(string condition);
		/// <summary>
		/// Indexed by string key to give the PackageInformation stored for that key.
		/// </summary>
		IWixPackageInfo Packages { get; }
		DetectedBundle DetectedBundle { get; }
		IBootstrapperLaunchConfiguration LaunchConfiguration { get; }
		LaunchAction PlannedAction { get; }
		string LicenseKeyArg { get; set; }

		void NavigateToProgressView();
		void NavigateToSetupCompleteView(LaunchAction plannedAction, int status, ApplyRestart restart);
		void NavigateToSetupCancelledView(LaunchAction plannedAction, int status, ApplyRestart restart);
		/// <summary>
		/// Stores PackageInformation under a package id.
		/// </summary>
		void RegisterPackage(string packageId, PackageInformation packageInformation);
		void StartUserInterface(IBootstrapperLaunchConfiguration launchConfiguration);
		void Start(IBootstrapperLaunchConfiguration launchConfiguration);
		/// <summary>
		/// Receives the bridge whose members the engine-facing methods above mirror.
		/// </summary>
		void Initialize(IBootstrapperBridge bridge);
		void BeginSilently(IBootstrapperLaunchConfiguration launchConfiguration);
		void BeginUserInteraction(IBootstrapperLaunchConfiguration launchConfiguration);
		void NotifyPackageDetectionUpdate(string packageId, PackageState state);
		void NotifyDetectionOfRelatedMsiPackage(string packageId, RelatedPackageInfo relatedPackageInfo);
		void NotifyPackageExecution(string packageId);
		void NotifyMsiActionStart(string actionName, string description);
		void NotifyMsiActionData(string data0);
		void NotifyFileInstallation(string name, int size, string destinationPath);
		/// <summary>
		/// Argument order differs from IBootstrapperUserInterface.UpdateProgress: here the overall
		/// percentage comes first, then the package id and that package's percentage.
		/// </summary>
		void NotifyProgressUpdate(int overallPercentage, string packageId, int progressPercentage);
		void NotifyPayloadResolutionUpdate(string payloadId, string packageOrContainerId, string downloadSource, string localSource);
		/// <summary>
		/// Only the completion call receives the launch configuration; NotifyEnvDetectionBegin
		/// below takes no arguments.
		/// </summary>
		void NotifyEnvDetectionComplete(IBootstrapperLaunchConfiguration launchConfiguration);
		void NotifyEnvDetectionBegin();
		void Shutdown();
		void Run();
	}
}
