/*
 * Connects the WiX Burn engine to a pluggable installer core: a TDefault instance implementing
 * IBootstrapperBridgeSink, created at construction and handed this bridge in OnStartup so it can
 * call back into Plan, Quit and the variable accessors. Run loads package metadata, optional
 * unattended settings and license arguments, starts the core and then asks the engine to detect.
 * Detection, plan, execute and apply callbacks are forwarded to the core in engine order. A
 * successful plan is applied at once. Cancel only sets a flag, which the next execute-progress
 * callback turns into a Cancel result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

using ZalriNia.Logger;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

namespace ZalriNia.Installer.Bootstrapper
{
	using LaunchAction = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction;
	using Display = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display;
	using ErrorEventArgs = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs;

	/// <summary>
	/// TDefault must have a parameterless constructor because the base constructor creates the core
	/// itself. The core must tolerate calls before Initialize, since it exists from construction
	/// on.
	/// </summary>
	public abstract class BootstrapperApplicationBridge<TDefault> : BootstrapperApplication, IBootstrapperBridge where TDefault : IBootstrapperBridgeSink, new()
	{
		/// <summary>
		/// Kept as uint because the literal does not fit in int. OnApplyComplete reinterprets it as
		/// int and compares it with the apply status to detect a user cancellation.
		/// </summary>
		private const uint InstallUserExit = 0x80070642;

		protected static ILoggerEx Log
		{
			get
			{
				return _log;
			}
		}

		/// <summary>
		/// Receives every notification this bridge forwards. It is set once in the constructor, so
		/// every callback can use it without a null check.
		/// </summary>
		protected IBootstrapperBridgeSink _installerCore;

		/// <summary>
		/// Static, so all bridge instances share it. It is first created when the type is
		/// initialised and is fetched again in OnStartup, once the engine-backed logger factory has
		/// been registered, so that later messages reach the Burn log.
		/// </summary>
		private static ILoggerEx _log = LogManager.GetLogger("WixBootstrapperBridge");

		/// <summary>
		/// Only Cancel writes it, and only ever to true. No member here resets it, so once set
		/// every later progress callback returns Cancel.
		/// </summary>
		public bool ShouldCancel { get; private set; }

		// app-specific
		private string _currentInstallerAction = string.Empty;

		// constructor
		protected BootstrapperApplicationBridge()
		{
			this._installerCore = new TDefault();
		}

		/// <summary>
		/// Logs the message and every data field, then forwards ActionStart and ActionData messages
		/// to the core. The Result is forced to Ok for every message type.
		/// </summary>
		protected override void OnExecuteMsiMessage(ExecuteMsiMessageEventArgs args)
		{
			Log.Info("Execute Message >> {0} [{2}] {1} (datacount: {3})", args.PackageId, args.Message, args.MessageType.ToString("G"), args.Data.Count);

			for (int i = 0; i < args.Data.Count; i++)
			{
				string part = args.Data[i];

				Log.Info("Execute Message >> DAT [{0}] = {1}", i, part);
			}

			switch (args.MessageType)
			{
				case InstallMessage.ActionStart:
					// Remembers the action name so that later ActionData messages can be read in
					// that action's context. The optional second field is passed on as an empty
					// string when absent.
					this._currentInstallerAction = args.Data[0];

					try
					{
						this._installerCore.NotifyMsiActionStart(args.Data[0], args.Data.Count > 1 ? args.Data[1] : "");
					}
					catch (Exception e)
					{
						Log.Error("Failed to notify installer core that an action launched: {0}", e);
					}
					break;
                
				case InstallMessage.ActionData:

					// During InstallFiles the data fields are read by position: fields 0, 5 and 8
					// are forwarded, with field 5 parsed as an integer. A non-numeric field 5
					// makes int.Parse throw out of this handler, because only the ActionStart
					// branch catches exceptions.
					if ("InstallFiles".Equals(this._currentInstallerAction))
					{
						this._installerCore.NotifyFileInstallation(args.Data[0], int.Parse(args.Data[5]), args.Data[8]);
					}

					else if (args.Data.Count > 0)
					{
						string actionData = args.Data[0];

						// Blank or whitespace action data is dropped rather than sent to the core.
						if (!string.IsNullOrWhiteSpace(actionData))
						{
							this._installerCore.NotifyMsiActionData(actionData);
						}
					}

					break;
			}
			// Set before the base call, so the event is raised with Ok already in place.
			args.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Ok;
			base.OnExecuteMsiMessage(args);
		}

		protected override void OnExecuteProgress(ExecuteProgressEventArgs args)
		{
			// The core gets the update before the cancel check, so the UI still sees the progress
			// of the callback that carries the cancellation.
			this._installerCore.NotifyProgressUpdate(args.OverallPercentage, args.PackageId, args.ProgressPercentage);

			if (ShouldCancel)
			{
				Log.Info("Bridge::OnExecuteProgress - Execution cancelled by user");
				args.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Cancel;
			}

			base.OnExecuteProgress(args);
		}

		protected override void OnApplyBegin(ApplyBeginEventArgs args)
		{
			Log.Info("Bridge::ApplyBegin() >>");

			// Both branches navigate to the progress view; only the log line differs between full
			// and other display modes.
			switch(this.Command.Display)
			{
				case Display.Full:
					Log.Info("Displaying Progress View");
					this._installerCore.NavigateToProgressView();
					break;

				default:
					Log.Info("DisplayMode is [{0}], continuing with Apply on [{1}]", this.Command.Display, this.Command.Action);
					this._installerCore.NavigateToProgressView();
					break;
			}

			base.OnApplyBegin(args);
			Log.Info("Bridge::ApplyBegin() <<");
		}

		/// <summary>
		/// Picks the final view from the core's PlannedAction, not from Command.Action. Only
		/// Install distinguishes a cancellation. Uninstall always shows the complete view with the
		/// raw status, and any other planned action navigates nowhere here.
		/// </summary>
		protected override void OnApplyComplete(ApplyCompleteEventArgs args)
		{
			Log.Info("OnApplyComplete >> args.Status = {0}", args.Status);

			// In case the underlying unit was cancelled, we set this flag 
			// so we know we must show a special UI.
			var operationCancelled = args.Status == unchecked((int)InstallUserExit);

			if (operationCancelled)
			{
				Log.Info("OnApplyComplete >> user decided to cancel.");
			}

			switch (this._installerCore.PlannedAction)
			{
				case LaunchAction.Install:
					if (operationCancelled)
					{
						Log.Info("Navigating to Setup Cancelled view");

						this._installerCore.NavigateToSetupCancelledView(LaunchAction.Install, args.Status, args.Restart);
					}
					else
					{
						Log.Info("Navigating to ApplyComplete [Install]");

						this._installerCore.NavigateToSetupCompleteView(LaunchAction.Install, args.Status, args.Restart);
					}

					break;

				case LaunchAction.Uninstall:
					Log.Info("Navigating to ApplyComplete [Uninstall]");

					this._installerCore.NavigateToSetupCompleteView(LaunchAction.Uninstall, args.Status, args.Restart);

					break;
			}


			Log.Info("Invoking ApplyComplete event handler ...");

			base.OnApplyComplete(args);

			Log.Info("Apply Complete << Res: {0}, Status: {1}, Restart: {2}", args.Result, args.Status, args.Restart);
		}

		/// <summary>
		/// On status 0 the plan is applied immediately with no parent window handle, so a Plan call
		/// chains straight into Apply. On failure, full UI shows the complete view with the failing
		/// status and no restart. Any other display mode quits with the status as the exit code.
		/// </summary>
		protected override void OnPlanComplete(PlanCompleteEventArgs args)
		{
			if (args.Status == 0)
			{
				Log.Info("OnPlanComplete => Applying now");
				Engine.Apply(IntPtr.Zero);
			}
			else
			{
				Log.Error("Planning failed - {0:X}", args.Status);

				if (this.Command.Display == Display.Full)
				{
					this._installerCore.NavigateToSetupCompleteView(this._installerCore.PlannedAction, args.Status, ApplyRestart.None);
				}
				else
				{
					Engine.Quit(args.Status);
				}
			}
		}

		protected override void OnDetectComplete(DetectCompleteEventArgs args)
		{
			Log.Info("Bridge::DetectionComplete({0}) >>", this.Command.Action);

			// A new LaunchConfiguration built from the command is shared by all three core calls
			// below.
			var wixLaunchConfig = new LaunchConfiguration(this.Command);

			this._installerCore.NotifyEnvDetectionComplete(wixLaunchConfig);

			switch (this.Command.Display)
			{
				// In full UI the order matters: the interface is started before user interaction
				// begins. Embedded and no-UI modes take the silent path instead.
				case Display.Full:
					Log.Info("Showing full UI for action ID: " + this.Command.Action);
					this._installerCore.StartUserInterface(wixLaunchConfig);
					this._installerCore.BeginUserInteraction(wixLaunchConfig);
					break;

				default:
					// embedded or nothing
					this._installerCore.BeginSilently(wixLaunchConfig);
					break;
			}

			base.OnDetectComplete(args);
			Log.Info("Bridge::DetectionComplete() <<");
		}

		/// <summary>
		/// Engine entry point. It loads metadata and unattended settings first so the core has them
		/// before Start, applies the license rules for Install, starts the core, begins detection,
		/// and in full UI runs the core. Detection results then arrive through the OnDetect
		/// overrides.
		/// </summary>
		protected override void Run()
		{
			Engine.Log(LogLevel.Verbose, "Bootstrapper.Run >>");
			Log.Info("Launch Action: {0}", this.Command.Action);
			Log.Info("Launch Display: {0}", this.Command.Display);
			Log.Info("Launch Layout: {0}", this.Command.LayoutDirectory);
			Log.Info("Launch Relation: {0}", this.Command.Relation);

			// Process the bundle UX data
			string baLocation = Assembly.GetExecutingAssembly().Location;
			// The metadata file is looked for beside the executing assembly. If the location or
			// its directory is empty, the step is skipped silently.
			if (!string.IsNullOrEmpty(baLocation))
			{
				baLocation = Path.GetDirectoryName(baLocation);
				Log.Info("BA Directory: {0}", baLocation ?? "<null>");

				if (!string.IsNullOrEmpty(baLocation))
				{
					string baData = Path.Combine(baLocation, "BootstrapperApplicationData.xml");

					Log.Info("BA data file: {0}", baData);

					if (File.Exists(baData))
					{
						using (FileStream fileStream = File.OpenRead(baData))
						{
							var xml = new XmlDocument();
							xml.Load(fileStream);

							XmlNodeList packages = xml.GetElementsByTagName("WixPackageProperties");

							// Each WixPackageProperties element registers its Package id with a
							// display name and description. XmlElement.GetAttribute returns an
							// empty string for a missing attribute, so incomplete elements still
							// register.
							foreach (XmlElement el in packages.Cast<XmlElement>())
							{
								string packageId = el.GetAttribute("Package");

								string name = el.GetAttribute("DisplayName");
								string desc = el.GetAttribute("Description");

								Log.Info("PackageData: [{0}][{1}][{2}]", packageId, name, desc);

								this._installerCore.RegisterPackage(packageId, new PackageInformation(name, desc));
							}
						}
					}

					else
					{
						// A missing metadata file is only a warning; the install goes on without
						// registered package information.
						Log.Warn("File does not exist");
					}
				}
			}

			// unattended operations
			List<string> commandLineArgs = new List<string>(this.Command.GetCommandLineArgs());

			// The dash and slash forms are treated alike. Settings come from unattended.ini in the
			// directory of the WixBundleOriginalSource path and are applied to the core before
			// Start.
			if (commandLineArgs.Contains("-unattended") || commandLineArgs.Contains("/unattended"))
			{
				Log.Info("Unattended option - loading settings from file");

				if (Engine.StringVariables.Contains("WixBundleOriginalSource"))
				{
					string location = Engine.StringVariables["WixBundleOriginalSource"];
					location = Path.GetDirectoryName(location);

					Log.Info("Loading unattended file from [{0}]", location);

					string file = Path.Combine(location, @"unattended.ini");
                    
					// A missing file or any load error is only logged; unattended mode then
					// proceeds without those settings.
					try
					{
						var loader = new UnattendedFileLoader();
						loader.Load(file);
						loader.Apply(this._installerCore);
					}
					catch (FileNotFoundException)
					{
						Log.Warn("Unattended file not found [{0}]", file);
					}
					catch (Exception e)
					{
						Log.Error("Failed to load unattended file [{0}]", e);
					}
				}
				else
				{
					Log.Warn("WixBundleOriginalSource option not found - can't determine location of unattended options file");
				}
			}

			try
			{
				// Built once here and shared by Start, the silent-mode checks and the final
				// display check.
				LaunchConfiguration config = new LaunchConfiguration(this.Command);

				if (this.Command.Action == LaunchAction.Install)
				{
					// process license command-line argument, if present
					this._installerCore.LicenseKeyArg = "";

					// Note: msiexec uses the /option argument form so we'll treat /license the same as -license
					var dashLicenseIndex = commandLineArgs.IndexOf("-license");
					// The dash form wins when both are present, and the key is the next argument.
					// For example, args ["-license","ABC"] give index 0 with Count 2, so 0 < 1 and
					// the key is "ABC". A lone "/license" gives 0 < 0, which throws, and the
					// handler at the end quits with exit code 1.
					var licenseIndex = (dashLicenseIndex != -1) ? dashLicenseIndex : commandLineArgs.IndexOf("/license");

					if (licenseIndex != -1)
					{
						if (licenseIndex >= 0 && licenseIndex < commandLineArgs.Count - 1)
						{
							this._installerCore.LicenseKeyArg = commandLineArgs[licenseIndex + 1];
						}
						else
						{
							Log.Error("Aborting installation. License argument MUST have a value");
							throw new ArgumentException("License argument does not have a value");
						}
					}

					// also check command-line for an AGREETOLICENSE value so we can override things here
					// This helps simplify unattended setup options
					string agreeToLicenseValue = commandLineArgs.FirstOrDefault(arg => arg.StartsWith("AGREETOLICENSE=", StringComparison.OrdinalIgnoreCase));

					if (agreeToLicenseValue != null)
					{
						string value = agreeToLicenseValue.Substring("AGREETOLICENSE=".Length);

						if (!string.IsNullOrEmpty(value))
						{
							this._installerCore.SetStringVariable("AGREETOLICENSE", value);
							this._installerCore.SetStringVariable("EULA_ACCEPTED", value);
							Log.Info("Command line overrides AGREETOLICENSE -> {0}", value);
						}
					}
					else if (config.DisplayLevel != Display.Full)
					{
						// In silent mode, auto-accept if the stored EULA version matches the current version.
						// This lets repair/modify operations proceed without the license prompt,
						// since the user already accepted this version on a previous install.
						string storedEulaVersion = null;
						try
						{
							// Reads the 32-bit view of HKLM. A missing key leaves the stored
							// version null. A read failure is only logged, which also leaves it
							// null and so leads to the abort below.
							using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
								.OpenSubKey(@"SOFTWARE\LANDETRO\ZalriNia\Legal"))
							{
								if (key != null)
									storedEulaVersion = key.GetValue("EulaVersion") as string;
							}
						}
						catch (Exception ex)
						{
							Log.Warn("Failed to read stored EULA version: {0}", ex.Message);
						}

						string currentEulaVersion = this._installerCore.GetStringVariable("EULA_CURRENT_VERSION");

						// Auto-accepts only on an exact, non-empty match with
						// EULA_CURRENT_VERSION, and marks the acceptance with EULA_AUTOACCEPT=1.
						if (!string.IsNullOrEmpty(storedEulaVersion) && storedEulaVersion == currentEulaVersion)
						{
							this._installerCore.SetStringVariable("AGREETOLICENSE", "Yes");
							this._installerCore.SetStringVariable("EULA_ACCEPTED", "Yes");
							this._installerCore.SetStringVariable("EULA_AUTOACCEPT", "1");
							Log.Info("EULA auto-accepted in silent mode (stored version '{0}' matches current)", storedEulaVersion);
						}
						else
						{
							// The message names -license as well only when no license key was
							// given. For example, a silent install with neither argument reports
							// both as missing.
							string missingArgs = string.IsNullOrEmpty(this._installerCore.LicenseKeyArg)
								? @"-license <key> and AGREETOLICENSE=Yes|No"
								: @"AGREETOLICENSE=Yes|No";

							Log.Error("Aborting installation. Missing required command-line argument(s) for unattended install: {0}",
								missingArgs);
							throw new ArgumentException(string.Format(
								"Missing required argument(s) for unattended install: {0}",
								missingArgs));
						}
					}
				}

				#region Bootstrapper
				// A failing Start is logged but does not stop detection from beginning.
				try
				{
					this._installerCore.Start(config);
				}
				catch (Exception e)
				{
					Log.Error("Exception while setting up custom bootstrapper logic: {0}", e);
				}
				#endregion

				if (this.Engine != null)
				{
					Log.Info("Starting Environment Detection (WIX BURN)");

					this._installerCore.NotifyEnvDetectionBegin();
					// The core is told that detection is beginning before Detect is called, so it
					// is ready for the OnDetect callbacks that follow.
					Engine.Detect();
				}

				#region Wait

				try
				{
					// Only full display runs the core. In every other mode Run returns after
					// starting detection, and the engine callbacks drive the rest.
					if (config.DisplayLevel == Display.Full)
					{
						this._installerCore.Run();
					}
				}
				catch (System.Exception e)
				{
					Log.Error("Exception: {0}", e);
				}
				#endregion
			}
			catch (ArgumentException e)
			{
				Log.Error("ArgumentException: {0}", e);
				Engine.Quit(1);
			}
			catch (Exception e)
			{
				Log.Error("Exception: {0}", e);
			}
		}

		/// <summary>
		/// Order matters here: logging is routed into the engine first, then the core is
		/// initialised with this bridge, and only then does the base startup run.
		/// </summary>
		protected override void OnStartup(StartupEventArgs args)
		{
			Engine.Log(LogLevel.Verbose, "Startup >>");

			// 1. logging registration
			ILoggerEx CreateLogger(string category)
			{
				return new BootstrapperLogger(category, this.Engine);
			};

			try
			{
				LogManager.RegisterLoggerFactory(CreateLogger);
				Trace.Listeners.Add(new BootstrapperTraceListener(this.Engine));
				// Fetched again after the factory is registered so the static Log writes through
				// the engine. If registration fails, the earlier logger stays and the exception
				// goes straight to Engine.Log.
				_log = LogManager.GetLogger("WixBootstrapperBridge");
			}
			catch (Exception exception)
			{
				Engine.Log(LogLevel.Verbose, "Exception: " + exception);
			}

			// 2. initialize core
			this._installerCore.Initialize(this);

			// 3. Initialize bootstrapper itself
			base.OnStartup(args);

			Engine.Log(LogLevel.Verbose, "Startup <<");
		}

		protected override void OnShutdown(ShutdownEventArgs args)
		{
			// Base shutdown runs first, then the core is shut down, then the result is logged.
			base.OnShutdown(args);

			this._installerCore.Shutdown();

			Engine.Log(LogLevel.Verbose, string.Format("Shutdown [{0}]>>", args.Result));
		}

		protected override void OnDetectPackageBegin(DetectPackageBeginEventArgs args)
		{
			base.OnDetectPackageBegin(args);
			Log.Info("Package Detection Begin >> Id: {0}", args.PackageId);
		}

		protected override void OnDetectPackageComplete(DetectPackageCompleteEventArgs args)
		{
			Log.Info("Package Detection Complete >> Id: {0}, {1}", args.PackageId, args.State);

			// hand-over detection data to core
			// -- for business logic
			this._installerCore.ProcessPackageDetection(args.PackageId, args.State);

			// -- for presentation
			this._installerCore.NotifyPackageDetectionUpdate(args.PackageId, args.State);

			base.OnDetectPackageComplete(args);
		}

		protected override void OnDetectMsiFeature(DetectMsiFeatureEventArgs args)
		{
			Log.Info("MSI Feature detected >> Id: {0}, {1}, '{2}'", args.PackageId, args.State, args.FeatureId);
			base.OnDetectMsiFeature(args);
		}

		protected override void OnDetectRelatedBundle(DetectRelatedBundleEventArgs args)
		{
			Log.Info("Related Bundle detected >> Id: {0}, {1}, {2}, {3}, {4}"
						, args.BundleTag
						, args.Operation
						, args.PerMachine
						, args.ProductCode
						, args.Version);

			// update core with related bundle info
			this._installerCore.ProcessBundleDetection(args.RelationType, args.Operation, args.ProductCode, args.Version);
			
			base.OnDetectRelatedBundle(args);
		}

		protected override void OnDetectPriorBundle(DetectPriorBundleEventArgs args)
		{
			Log.Info("Prior Bundle detected >> Id: {0}", args.BundleId);
			base.OnDetectPriorBundle(args);
		}

		protected override void OnDetectRelatedMsiPackage(DetectRelatedMsiPackageEventArgs args)
		{
			Log.Info("Related MSI package detected >> Id: {0}, {1}, '{2}', {3}"
				, args.PackageId
				, args.ProductCode
				, args.Operation
				, args.Version);

			// 1. inform core
			this._installerCore.NotifyDetectionOfRelatedMsiPackage(args.PackageId, new RelatedPackageInfo(args));

			// 2. bubble event up
			base.OnDetectRelatedMsiPackage(args);
		}

		protected override void OnDetectBegin(DetectBeginEventArgs args)
		{
			Log.Info("Detection started, package count: {0}", args.PackageCount);
			base.OnDetectBegin(args);
		}

		protected override void OnExecuteBegin(ExecuteBeginEventArgs args)
		{
			Log.Info("Execute Begin >> Package Count: {0}", args.PackageCount);
			base.OnExecuteBegin(args);
		}

		protected override void OnPlanPackageBegin(PlanPackageBeginEventArgs args)
		{
			Log.Info("Plan Package Begin >> {0} {1}", args.PackageId, args.State);
			base.OnPlanPackageBegin(args);
		}

		protected override void OnPlanPackageComplete(PlanPackageCompleteEventArgs args)
		{
			base.OnPlanPackageComplete(args);
			Log.Info("Plan Package Complete >> {0} {1} {2} {3}", args.PackageId, args.State, args.Requested, args.Execute);
		}

		protected override void OnPlanTargetMsiPackage(PlanTargetMsiPackageEventArgs args)
		{
			Log.Info("Plan MSI Package >> {0} {1} {2}", args.PackageId, args.State, args.ProductCode);
			base.OnPlanTargetMsiPackage(args);
		}

		protected override void OnPlanMsiFeature(PlanMsiFeatureEventArgs args)
		{
			Log.Info("Plan MSI Feature >> {0} {1} {2}", args.PackageId, args.State, args.FeatureId);
			base.OnPlanMsiFeature(args);
		}

		protected override void OnPlanRelatedBundle(PlanRelatedBundleEventArgs args)
		{
			Log.Info("Plan Related bundle >> {0} {1}", args.BundleId, args.State);
			base.OnPlanRelatedBundle(args);
		}

		protected override void OnPlanBegin(PlanBeginEventArgs args)
		{
			Log.Info("Plan Begin >>");
			base.OnPlanBegin(args);
		}

		protected override void OnExecuteComplete(ExecuteCompleteEventArgs args)
		{
			base.OnExecuteComplete(args);
			Engine.Log(LogLevel.Verbose, "Execute Complete ...");
		}

		protected override void OnExecutePackageBegin(ExecutePackageBeginEventArgs args)
		{
			Log.Info("Execute Package Begin >> {0} {1}", args.PackageId, args.ShouldExecute);
			// The core learns which package is executing before the base raises the event.
			this._installerCore.NotifyPackageExecution(args.PackageId);
			base.OnExecutePackageBegin(args);
		}

		protected override void OnExecutePackageComplete(ExecutePackageCompleteEventArgs args)
		{
			base.OnExecutePackageComplete(args);
			Log.Info("Execute Package Complete >> {0} {1}", args.PackageId, args.Restart);
		}

		protected override void OnError(ErrorEventArgs args)
		{
			base.OnError(args);
			Engine.Log(LogLevel.Verbose, string.Format("Error >> [{0}] Code: {1}, Message: {2}", args.PackageId, args.ErrorCode, args.ErrorMessage));
		}

		protected override void OnResolveSource(ResolveSourceEventArgs args)
		{
			base.OnResolveSource(args);
			Engine.Log(LogLevel.Verbose, string.Format("Source resolution >> [{0}] Src: {1} Local: {2}", args.PayloadId, args.DownloadSource, args.LocalSource));
			// Both the download source and the local source are passed to the core, after the base
			// call.
			this._installerCore.NotifyPayloadResolutionUpdate(args.PayloadId, args.PackageOrContainerId, args.DownloadSource, args.LocalSource);
		}

		protected override void OnRegisterBegin(RegisterBeginEventArgs args)
		{
			Engine.Log(LogLevel.Verbose, "Registration Begin >> ");
			base.OnRegisterBegin(args);
		}

		protected override void OnRegisterComplete(RegisterCompleteEventArgs args)
		{
			base.OnRegisterComplete(args);
			Engine.Log(LogLevel.Verbose, "Registration Complete >>");
		}

		/// <summary>
		/// Called through the bridge interface. Its outcome arrives in OnPlanComplete, which
		/// applies automatically on success.
		/// </summary>
		public virtual void Plan(LaunchAction launchAction)
		{
			Log.Info("Planning [{0}]", launchAction);
			this.Engine.Plan(launchAction);
		}

		public virtual void Quit(int exitCode = 0)
		{
			this.Engine.Quit(exitCode);
		}

		/// <summary>
		/// Returns null when the variable is undefined, whereas TryGetStringVariable reports that
		/// case with false and an empty string.
		/// </summary>
		public virtual String GetStringVariable(string name)
		{
			// ReSharper disable once ConvertIfStatementToReturnStatement
			if (this.Engine.StringVariables.Contains(name))
			{
				return this.Engine.StringVariables[name];
			}

			return null;
		}

		public virtual void SetStringVariable(string name, string value)
		{
			this.Engine.StringVariables[name] = value;
		}

		// ReSharper disable once UnusedMember.Global
		public bool TryGetStringVariable(string name, out string value)
		{
			if (this.Engine.StringVariables.Contains(name))
			{
				value = this.Engine.StringVariables[name];
				return true;
			}

			value = string.Empty;
			return false;
		}

		/// <summary>
		/// An undefined variable returns 0, indistinguishable from a stored 0;
		/// TryGetIntegerVariable tells the two apart.
		/// </summary>
		public virtual long GetIntegerVariable(string name)
		{
			// ReSharper disable once ConvertIfStatementToReturnStatement
			if (this.Engine.NumericVariables.Contains(name))
			{
				return this.Engine.NumericVariables[name];
			}

			return 0L;
		}

		public virtual bool TryGetIntegerVariable(string name, out long value)
		{
			if (this.Engine.NumericVariables.Contains(name))
			{
				value = this.Engine.NumericVariables[name];
				return true;
			}

			value = 0L;
			return false;
		}

		public virtual void SetIntegerVariable(string name, long value)
		{
			this.Engine.NumericVariables[name] = value;
		}

		/// <summary>
		/// Returns null when the variable is undefined.
		/// </summary>
		public virtual Version GetVersionVariable(string name)
		{
			// ReSharper disable once ConvertIfStatementToReturnStatement
			if (this.Engine.VersionVariables.Contains(name))
			{
				return this.Engine.VersionVariables[name];
			}

			return null;
		}

		public virtual string FormatString(string originalString)
		{
			return this.Engine.FormatString(originalString);
		}

		public virtual bool EvaluateCondition(string condition)
		{
			return this.Engine.EvaluateCondition(condition);
		}

		/// <summary>
		/// Does not call the engine itself; the request takes effect at the next OnExecuteProgress
		/// callback, which returns Cancel.
		/// </summary>
		public virtual void Cancel()
		{
			this.ShouldCancel = true;
		}
	}
}
