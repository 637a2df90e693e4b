/*
 * Handles the add-in's startup, its Outlook event handlers and its configuration against the
 * remote web service. On initialize, the ribbon-use flags are set from the Outlook major version
 * and the current synchronization context is captured. LaunchConfig then runs SetConfig either on
 * a pool task, for major versions above 12, or through SendMessage for older ones. SetConfig
 * reloads settings, checks the service version, fills clientProps with the URL and credentials,
 * stores the server configuration in user settings and starts the sync tasks. For older Outlook
 * versions the service client comes from a BackgroundWorker, which reports back through the apply
 * or fail messages. Inspector events keep a reference-counted Tracker of opened sent mails in the
 * lazily created Manager, and PerformActionTask reuses that Tracker when it dispatches an
 * anti-spam action.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MEC.Configuration.Base;
using MEC.Outlook.Core;
using MEC.Outlook.Forms;
using Microsoft.Office.Interop.Outlook;
using AddinExpress.MSO;
using IxraRel.Properties;
using Marshal = System.Runtime.InteropServices.Marshal;
using Exception = System.Exception;
using Resources = MEC.Outlook.Forms.Properties.Resources;
using System.Reflection;
using System.Globalization;

namespace IxraRel
{
    /// <summary>
    ///   Add-in Express Add-in Module
    /// </summary>
    public partial class AddinModule : ADXAddinModule
    {
        /// <summary>
        /// Creates the container on the first request and returns that same instance on every later
        /// call.
        /// </summary>
        public override System.ComponentModel.IContainer GetContainer()
        {
            if (components == null)
                components = new System.ComponentModel.Container();
            return components;
        }

        /// <summary>
        /// Runs during COM registration of this type and hands the whole registration to Add-in
        /// Express.
        /// </summary>
        [ComRegisterFunction()]
        public static void AddinRegister(Type t)
        {
            ADXRegister(t);
        }

        /// <summary>
        /// The counterpart that runs during COM unregistration, again delegating to Add-in Express.
        /// </summary>
        [ComUnregisterFunction()]
        public static void AddinUnregister(Type t)
        {
            ADXUnregister(t);
        }

        /// <summary>
        /// Only calls the base implementation; no extra controls are removed here.
        /// </summary>
        public override void UninstallControls()
        {
            base.UninstallControls();
        }

        /// <summary>
        /// Uses an "as" cast, so it yields null when the current module is not an AddinModule.
        /// </summary>
        public static AddinModule CurrentInstance
        {
            get { return ADXAddinModule.CurrentInstance as AddinModule; }
        }

        /// <summary>
        /// Yields null when the host object does not implement _Application; members below that use
        /// it would then throw.
        /// </summary>
        public _Application OutlookApp
        {
            get { return this.HostApplication as _Application; }
        }

        /// <summary>
        /// Returns the raw version string that ParseOutlookVersion later turns into a major number.
        /// </summary>
        public string OutlookVersion
        {
            get { return this.OutlookApp.Version; }
        }

        #region Initialisation

        /// <summary>
        /// The order matters. Ribbon flags are set before any configuration step can enable or
        /// disable ribbon features. The synchronization context is read on the thread that raises
        /// this event, before LaunchConfig can move work to a pool thread.
        /// </summary>
        private void AddinModule_AddinInitialize(object sender, EventArgs e)
        {
            // Initialize UseForRibbon properties once object is created
            InitializeUseForRibbons();

            // Instantiate the Notification Form and cache it
            notificationForm = new NotificationForm(String.Empty, String.Empty, NotificationType.Critical);

            // previously stored the context - we're now assuming that this method will always be called on the main thread.
            this.synchronizationContext = SynchronizationContext.Current;

            // Launch CONFIGURATION PROCEDURE
            LaunchConfig();
        }

        /// <summary>
        /// Responsible to launch the configuration setup depending on the Outlook version
        /// </summary>
        private void LaunchConfig()
        {
            // get Outlook major version
            if (this.outlookMajorVersion < 0)
            {
                // A negative outlookMajorVersion marks the version as not yet known, so the string
                // is parsed once and repeated LaunchConfig calls reuse the cached major number.
                var version = MEC.Outlook.Core.Manager.ParseOutlookVersion(this.OutlookApp.Version);
                this.outlookMajorVersion = version.Major;
            }

            // Major versions are compared as numbers: 16 takes the Task.Factory path and runs
            // SetConfig on a pool thread, while 12 or 11 posts MSG_SETCONFIG, so SetConfig runs
            // later from AddinModule_OnSendMessage.
            if (this.outlookMajorVersion > 12)
                Task.Factory.StartNew(() => this.SetConfig());
            else // delegate to main thread: Outlook 2007 or less
                SendMessage(MSG_SETCONFIG);
        }

        /// <summary>
        /// Routes the three private messages posted by LaunchConfig and
        /// BgWorker_RunWorkerCompleted. Each match returns at once, so one message triggers one
        /// action, and any other message value is ignored.
        /// </summary>
        private void AddinModule_OnSendMessage(object sender, ADXSendMessageEventArgs e)
        {
            // The MSG_SETCONFIG branch is where older Outlook versions run the full SetConfig
            // sequence.
            if (e.Message == MSG_SETCONFIG)
            {
                this.SetConfig();
                return;
            }

            if (e.Message == MSG_SETCONFIG_FAIL)
            {
                this.FailClientConfigOutlook2007Earlier();
                return;
            }

            if (e.Message == MSG_SETCONFIG_APPLY)
                this.ApplyClientConfigOutlook2007Earlier();
        }

        #endregion

        #region Events

        /// <summary>
        /// Forms are cleaned up before the manager is stopped. An exception from either step is
        /// only logged and is not rethrown out of the Quit handler.
        /// </summary>
        private void OutlookEvents_Quit(object sender, EventArgs e)
        {
            try
            {
                FormCleanUp();

                // dispose Manager
                if (this.manager != null)
                    this.manager.Stop();
            }
            catch (Exception ex)
            {
                Log.Write(String.Format("Error: AddIn Shutdown failed with error: {0}", ex));
            }
        }

        /// <summary>
        ///   Version 2.0 enhancement added to show commandbars/menus according to the 
        ///   Outlook version the add-in is being run within.
        /// </summary>
        private void InitializeUseForRibbons()
        {
            // Any failure, including a null OutlookApp or an unparsable version, is logged and
            // leaves the three UseForRibbon flags as they were.
            try
            {
                // Parse Outlook version.
                var appVersion = MEC.Outlook.Core.Manager.ParseOutlookVersion(this.OutlookApp.Version);

                // retrieving Outlook Version
                var isOutlook2007OrEarlier = appVersion.Major <= 12; // Outlook 2007
                // Both checks derive from one major number: 11 makes both true, 12 makes only the
                // first true, and 16 makes neither true.
                var isOutlook2003 = appVersion.Major <= 11; // Outlook 2003

                // This branch must be tested first, because every version that matches it also
                // satisfies isOutlook2007OrEarlier.
                if (isOutlook2003)
                {
                    this.mecToolbar.UseForRibbon = true;
                    this.mecToolbarRM.UseForRibbon = true;
                    this.mecToolbarContextMenu.UseForRibbon = true;
                }
                else if (isOutlook2007OrEarlier)
                {
                    this.mecToolbar.UseForRibbon = true;
                    // The read-mail toolbar is the only flag that differs between the 2003 and
                    // 2007 branches.
                    this.mecToolbarRM.UseForRibbon = false;
                    this.mecToolbarContextMenu.UseForRibbon = true;
                }
                else
                {
                    this.mecToolbar.UseForRibbon = false;
                    this.mecToolbarRM.UseForRibbon = false;
                    this.mecToolbarContextMenu.UseForRibbon = false;
                }

                // Logs the resulting flag values, which helps tell which branch was taken for a
                // given Outlook version.
                Log.Write(String.Format("MECToolbar for Outlook Explorer is: {0}:", this.mecToolbar.UseForRibbon));
                Log.Write(String.Format("MECToolbar for Outlook Read Mail is: {0}:", this.mecToolbarRM.UseForRibbon));
                Log.Write(String.Format("MECToolbar Context Menu is: {0}:", this.mecToolbarContextMenu.UseForRibbon));

            }
            catch (Exception ex)
            {
                Log.Write(String.Format("Error: Failure initializing UseForRibbon properties with error: {0}:", ex));
            }
        }

        /// <summary>
        /// Counts how many open inspectors show the same sent message, keyed by EntryID in the
        /// manager's Tracker. AdxOutlookEvents_InspectorClose decrements the same counter, and
        /// PerformActionTask reads it.
        /// </summary>
        private void AdxOutlookEvents_NewInspector(object sender, object inspector, string folderName)
        {
            Inspector insp = null;
            MailItem mail = null;
            try
            {
                // Only a failure here, or one outside the inner try, reaches the outer catch,
                // which re-enables the read-mail ribbon control.
                insp = (Inspector)inspector;

                // The inner catch absorbs items that are not mail, where the MailItem cast throws,
                // and logs a warning instead of an error.
                try
                {
                    mail = (MailItem)insp.CurrentItem;

                    bool isSent = false;
                    // Tracks only sent messages whose sender type is SMTP and whose sender address
                    // is not blank. An unsent draft, or a sender type other than SMTP, is skipped.
                    if (string.Equals(mail.SenderEmailType, "SMTP", StringComparison.InvariantCultureIgnoreCase) 
                        && !string.IsNullOrWhiteSpace(mail.SenderEmailAddress) && mail.Sent)
                    {
                        // GetManager is called on every access and creates the manager on the
                        // first call. A linear scan looks for an entry that already has this
                        // EntryID.
                        for (int i = 0; i < GetManager().Tracker.Count; i++)
                        {
                            if (GetManager().Tracker[i].EntryID == mail.EntryID)
                            {
                                // A second inspector on the same message raises the count, for
                                // example from 1 to 2, instead of adding a duplicate entry.
                                GetManager().Tracker[i].RefCount = GetManager().Tracker[i].RefCount + 1;
                                isSent = true;
                                break;
                            }
                        }

                        if (!isSent)
                        {
                            // A new entry starts at count 1 with no MessageItem. PerformActionTask
                            // stores one in Item the first time an action runs from an inspector
                            // on this message.
                            var prrMsg = new ProcessedMessage();
                            prrMsg.EntryID = mail.EntryID;
                            prrMsg.RefCount = 1;
                            prrMsg.Item = null;

                            GetManager().Tracker.Add(prrMsg);
                        }    
                    }

                }
                catch
                {
                    Log.Write("Warning: New Inspector Event reports that item might not be an email");
                }

            }
            catch (Exception ex)
            {
                // Enable Ribbon in case of failure and log exception
                mecToolbarRM.Enabled = true;
                Log.Write(String.Format("Error: Inspector Activate Event failure: {0}", ex));
            }
            finally
            {
                // Releases the COM reference to the mail taken from CurrentItem, including when a
                // catch block ran after the cast succeeded.
                if (mail != null && Marshal.IsComObject(mail))
                    Marshal.ReleaseComObject(mail); 
            }
        }

        /// <summary>
        /// Reverses AdxOutlookEvents_NewInspector. With two windows open on one message the count
        /// is 2; closing one leaves 1, and closing the other removes the entry.
        /// </summary>
        private void AdxOutlookEvents_InspectorClose(object sender, object inspector, string folderName)
        {
            Inspector insp = null;
            MailItem mail = null;
            try
            {
                insp = (Inspector)inspector;

                try
                {
                    mail = (MailItem)insp.CurrentItem;

                    // Iterates backwards so that RemoveAt cannot shift an index still to be
                    // visited. It breaks after the first match, and a message with no entry passes
                    // through unchanged.
                    for (int i = GetManager().Tracker.Count - 1; i >= 0; i--)
                    {
                        if (GetManager().Tracker[i].EntryID == mail.EntryID)
                        {
                            GetManager().Tracker[i].RefCount = GetManager().Tracker[i].RefCount - 1;
                            // The entry is removed only when the count reaches exactly zero.
                            if (GetManager().Tracker[i].RefCount == 0)
                                GetManager().Tracker.RemoveAt(i);
                            break;
                        }
                    }
                }
                catch
                {
                    Log.Write("Warning: New Inspector Close reports that item might not be an email");
                }

            }
            catch (Exception ex)
            {
                // log exception
                Log.Write(String.Format("Error: Inspector Close Event failure: {0}", ex));
            }
            finally
            {
                if (mail != null && Marshal.IsComObject(mail))
                    Marshal.ReleaseComObject(mail); 
            }
        }

        
        /// <summary>
        /// Ribbon features are enabled only when exactly one item is selected and that item is a
        /// MailItem. An empty selection or a multiple selection disables them.
        /// </summary>
        private void AdxOutlookEvents_ExplorerSelectionChange(object sender, object explorer)
        {
            object item = null;
            try
            {
                // if more than 1 item selected the ribbon control should be disabled
                if (OutlookApp.ActiveExplorer().Selection.Count == 1)
                {
                    // Outlook collections are 1-based, so index 1 is the single selected item.
                    item = OutlookApp.ActiveExplorer().Selection[1];
                    if (item is MailItem)
                        this.EnableRibbonFeatures(true);
                    else
                        this.EnableRibbonFeatures(false);
                }
                else
                    this.EnableRibbonFeatures(false);
            }
            catch (Exception ex)
            {
                // When an exception occurs, the ribbon state from the previous selection stays
                // unchanged.
                Log.Write(String.Format("Error: Explorer Selection Change Event failure. Item might not be a MailItem: {0}", ex));
            }
            finally
            {
                // Releases the selected item's COM reference, whichever branch ran.
                if (item != null && Marshal.IsComObject(item))
                    Marshal.ReleaseComObject(item);
            }
        }
        #endregion// Events

        #region Methods

        /// <summary>
        /// Migrates user settings after an install when CallUpgrade is true. For each setting, an
        /// upgraded value that equals the default is replaced with the value held before the reset.
        /// For example, if the previous version stored Language "fr", "fr" is kept; if it held the
        /// default, the value read at startup is restored.
        /// </summary>
        private void UpgradeSettings()
        {
            try
            {
                // check if user settings need to be upgraded
                if (IxraRel.Properties.Settings.Default.CallUpgrade == true)
                {
                    // Create a Settings object to hold the current user settings.
                    var existingConfigurations = new IxraRel.Properties.Settings();
                    #region existing configurations
                    // Copy the existing property values into our new object. 
                    foreach (SettingsProperty setting in IxraRel.Properties.Settings.Default.Properties)
                    {
                        // Takes a snapshot before Reset, which would otherwise discard the values
                        // currently loaded.
                        existingConfigurations[setting.Name] = IxraRel.Properties.Settings.Default[setting.Name];
                    }
                    #endregion

                    // Switch to the new settings and bring in the old version's values.
                    IxraRel.Properties.Settings.Default.Reset();
                    // Upgrade pulls in the values saved by the previous application version of
                    // these user settings.
                    IxraRel.Properties.Settings.Default.Upgrade();

                    #region override defaults
                    foreach (SettingsProperty setting in existingConfigurations.Properties)
                    {
                        // Compares the string forms, so a typed value is matched against the
                        // string DefaultValue; for example, a bool true is compared as "True".
                        if (Convert.ToString(IxraRel.Properties.Settings.Default[setting.Name]) == Convert.ToString(setting.DefaultValue))
                            IxraRel.Properties.Settings.Default[setting.Name] = existingConfigurations[setting.Name];
                    }
                    // Clearing the flag and saving means later starts skip the migration until
                    // CallUpgrade is true again.
                    IxraRel.Properties.Settings.Default.CallUpgrade = false;
                    IxraRel.Properties.Settings.Default.Save();
                    #endregion
                    Log.Write("User Settings were UPGRADED!");
                }
            }
            catch (Exception ex)
            {
                Log.Write(String.Format("Error: Upgrade Settings failed with error: {0}", ex));
            }
        }

        /// <summary>
        /// Method tries to fetch a language specified by user, if fails then applies system language.
        /// </summary>
        private void SetCulture()
        {
            // The culture is chosen in this order. A non-blank Language setting wins. Otherwise a
            // registry language is used and saved into Language. Otherwise the UI culture read at
            // the start remains, and an invalid name at either step also falls back to it.
            Log.Write("AddinModule::SetCulture >>");
            try
            {
                CultureInfo globalCulture = System.Globalization.CultureInfo.CurrentUICulture;
                if (!String.IsNullOrWhiteSpace(IxraRel.Properties.Settings.Default.Language))
                {
                    Log.Write("AddinModule::SetCulture >> Reading culture from user settings");
                    // Culture override found in settings
                    Log.Write(String.Format("AddinModule::SetCulture >> Applying override in settings: {0}", IxraRel.Properties.Settings.Default.Language));
                    try
                    {
                        // The CultureInfo constructor throws for an unknown name; the inner catch
                        // keeps the earlier culture instead of aborting.
                        globalCulture = new CultureInfo(IxraRel.Properties.Settings.Default.Language);
                    }
                    catch
                    {
                        Log.Write("Warning: Failed to apply override, falling back to registry/ui culture");
                    }
                }
                else
                {
                    Log.Write("AddinModule::SetCulture >> Reading culture from registry");
                    string registryCulture = MEC.Outlook.Core.Manager.GetLanguageFromRegistry();
                    if (!String.IsNullOrEmpty(registryCulture))
                    {
                        Log.Write(String.Format("AddinModule::SetCulture >> registry Culture [{0}]", registryCulture));
                        try
                        {
                            globalCulture = new CultureInfo(registryCulture);
                            // Saved only after the constructor has succeeded, so an invalid
                            // registry value is never persisted. The next start then takes the
                            // settings branch.
                            IxraRel.Properties.Settings.Default.Language = registryCulture;
                            IxraRel.Properties.Settings.Default.Save();
                        }
                        catch
                        {
                            Log.Write("Warning: Failed to apply registry culture, using ui culture");
                        }
                    }
                }
                Log.Write(String.Format("AddinModule::SetCulture >> Applied UI culture [{0}]", globalCulture));
                // Sets both the UI culture and the formatting culture of the calling thread, and
                // caches the choice in globalCulture so GetManager can reapply it on other
                // threads.
                System.Threading.Thread.CurrentThread.CurrentUICulture = globalCulture;
                System.Threading.Thread.CurrentThread.CurrentCulture = globalCulture;
                this.globalCulture = globalCulture;
            }
            catch (Exception ex)
            {
                // If the settings read fails, the thread culture and globalCulture are left as
                // they were.
                Log.Write(String.Format("Error: Failure when setting culture: {0}", ex));
            }
            Log.Write("AddinModule::SetCulture <<");
        }

        /// <summary>
        /// Creates the Manager on first use from the Outlook UI language ID and the session's
        /// MAPIOBJECT, hands it clientProps and subscribes Notify to TaskCompleted. Every call then
        /// sets the calling thread's UI culture from globalCulture, so callers on pool threads
        /// share the add-in's UI culture.
        /// </summary>
        private Manager GetManager()
        {
            if (this.manager == null)
            {
                // Reads the numeric LCID of Outlook's UI language, for example 1033 for English
                // (United States).
                int outlookUILanguage = OutlookApp.LanguageSettings.get_LanguageID(Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI);
                Log.Write(String.Format("Detected MS Outlook UI Language lcid: {0}", outlookUILanguage));

                object mapiNamespace = OutlookApp.Session.MAPIOBJECT;

                this.manager = new Manager(outlookUILanguage, mapiNamespace);
                // The manager receives clientProps at the point of its creation, which may happen
                // before or after SetConfig has filled in the URL and credentials.
                this.manager.PushClient(clientProps);

                // To facilitate the Outlook UI Language detection 
                // in cases where SpamTagAgent is not installed.
                IxraRel.Properties.Settings.Default.OutlookLanguage = outlookUILanguage;
                IxraRel.Properties.Settings.Default.Save();

                // Subscribed inside the null check, so Notify is attached once per manager.
                manager.TaskCompleted += new Manager.TaskCompletionHandler(Notify);
            }
            // Assigns globalCulture on every call; this must not be null, because the
            // CurrentUICulture setter rejects null.
            System.Threading.Thread.CurrentThread.CurrentUICulture = this.globalCulture;
            return this.manager;
        }

        /// <summary>
        /// A thin wrapper that logs any exception from PerformActionTask, so the caller never sees
        /// it.
        /// </summary>
        public void PerformAction(AntiSpamAction action, bool useEmailDomain, bool readMailItem)
        {
            try
            {
                PerformActionTask(action, useEmailDomain, readMailItem);
            }
            catch (Exception ex)
            {
                Log.Write(String.Format("Error: Failure during PerformAction launch: {0}", ex));
            }
        }

        /// <summary>
        /// Does nothing unless Authenticated() returns true. With readMailItem set, the active
        /// inspector's item is used. Otherwise the explorer selection is used, but only when
        /// exactly one item is selected.
        /// </summary>
        public void PerformActionTask(AntiSpamAction action, bool useEmailDomain, bool readMailItem)
        {
            Log.Write(String.Format("Action to be performed: {0}", action.ToString()));
            Log.Write(String.Format("Use domain part for action: {0}", useEmailDomain.ToString()));
            if (Authenticated())
            {
                MessageItem messageItem = null;
                MailItem currentMail = null;
                Selection selection = null;
                Folder currFolder = null;
                object item = null;
                bool callManager = false;
                try
                {
                    #region Obtain Add-In Report
                    if (readMailItem)
                    {
                        // Throws when no inspector is active; the catch below logs the exception
                        // and nothing is dispatched.
                        item = OutlookApp.ActiveInspector().CurrentItem;
                    }
                    else
                    {
                        // With zero or several items selected, item stays null and the MailItem
                        // test below fails.
                        if (OutlookApp.ActiveExplorer().Selection.Count == 1)
                        {
                            selection = OutlookApp.ActiveExplorer().Selection;
                            item = selection[1];
                        }
                    }

                    // A null item or one that is not mail fails this test, so only a warning is
                    // logged.
                    if (item is MailItem)
                    {
                        // Instantiate MessageItem
                        messageItem = new MessageItem();
                        // The item starts unsanitized with the requested action and domain flag;
                        // the Manager dispatch receives it in this state.
                        messageItem.Sanitized = false;
                        messageItem.UseEmailDomain = useEmailDomain;
                        messageItem.Action = action;

                        currentMail = (MailItem)item;
                        messageItem.EntryID = currentMail.EntryID;

                        if (readMailItem)
                        {
                            // The store ID comes from the mail's parent folder when the action
                            // starts from an inspector.
                            currFolder = (Folder)currentMail.Parent;
                            messageItem.StoreID = currFolder.StoreID;
                            // For a tracked message, one MessageItem is shared across actions. The
                            // first action stores the new item with Result OK; later actions reuse
                            // the stored item and update only the domain flag and the action.
                            for (int i = 0; i < GetManager().Tracker.Count; i++)
                            {
                                if (GetManager().Tracker[i].EntryID == currentMail.EntryID)
                                {
                                    if (GetManager().Tracker[i].Item == null)
                                    {
                                        GetManager().Tracker[i].Item = messageItem;
                                        messageItem.Result = ClientAccessResult.OK;
                                    }
                                    else
                                        messageItem = GetManager().Tracker[i].Item;

                                    messageItem.UseEmailDomain = useEmailDomain;
                                    messageItem.Action = action;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // The explorer path takes the store from the current folder, not from
                            // the item's parent.
                            var store = OutlookApp.ActiveExplorer().CurrentFolder.StoreID;
                            messageItem.StoreID = store;
                        }

                        callManager = true;
                    }
                    else
                    {
                        Log.Write("Warning: Selected item was not considered as a MailItem");
                    }
                       #endregion
                }
                catch (Exception ex)
                {
                    Log.Write(String.Format("Error: PerformAction failed with error: {0}", ex));
                }
                finally
                {
                    // Dispatch starts only when the item was fully prepared, so an exception
                    // before callManager is set sends nothing. The task runs on a pool thread and
                    // is not awaited.
                    if (callManager)
                    {
                        var task = Task.Factory.StartNew(() => GetManager().Dispatch(messageItem));
                    }

                    // item and currentMail refer to the same object when set, so this single
                    // release covers the mail reference.
                    if (currentMail != null && Marshal.IsComObject(currentMail))
                        Marshal.ReleaseComObject(currentMail);

                    if (selection != null && Marshal.IsComObject(selection))
                        Marshal.ReleaseComObject(selection);

                    if (currFolder != null && Marshal.IsComObject(currFolder))
                        Marshal.ReleaseComObject(currFolder);
                }
            }
        }

        /// <summary>
        /// Runs the setup steps in order: settings reload, version check, URL, credentials, server
        /// configuration, sync tasks, and one call-home per session. An exception at any step skips
        /// every later step.
        /// </summary>
        private void SetConfig()
        {
            try
            {
                Log.Write("Entering Configuration Setup...");

                // Reset User Preferences
                Settings.Default.Reload();

                // Compat Check
                if (WebServiceVersionValidate() == WebServiceVersionCheck.VersionCheck_OK)
                {
                    // Set Connection properties
                    this.SetClientUrl();

                    // Configure Credentials (if settings available)
                    this.SetCredentials();

                    // Set Client Configuration
                    this.SetClientConfig();

                    // After being successfully Authenticated, set Synchronization Tasks
                    this.LaunchSynchTasks();

                    // Call Home
                    if (!this.calledHome)
                    {
                        // calledHome is set only after CallHome returns, so a call that throws is
                        // attempted again on the next SetConfig.
                        this.GetManager().CallHome(this.OutlookApp.Version);
                        this.calledHome = true;
                    }
                }
                else
                {
                    // Any result other than VersionCheck_OK disables ribbon features and clears
                    // authSuccessed without contacting the configuration service.
                    this.EnableRibbonFeatures(false);
                    this.authSuccessed = false;
                }
            }
            catch (CredentialsException)
            {
                Log.Write("Warning: Authentication failed whilst setting configuration.");
                // A CredentialsException, for example one raised when no service client is
                // obtained, leads to a credentials request instead of disabling the ribbon.
                this.CredentialsFormRequest();
            }
            catch (TimeoutException)
            {
                // A timeout disables the ribbon features and logs only a warning, with no dialog
                // shown.
                this.EnableRibbonFeatures(false);
                Log.Write("Warning: Timeout expired whilst setting configuration.");
            }
            catch (Exception ex)
            {
                this.EnableRibbonFeatures(false);
                Log.Write(String.Format("Error: Failure whilst setting the Configuration with error: {0}:", ex));
            }
        }

        /// <summary>
        /// With a custom location, trailing slashes are removed before "_Services/" is appended, so
        /// a location ending in "abc/" or "abc" becomes "abc_Services/". Otherwise the URL is taken
        /// from the registry unchanged.
        /// </summary>
        private void SetClientUrl()
        {
            Log.Write("Setting Config - WCF Client URL");

            string webServiceURL = String.Empty;
            if (IxraRel.Properties.Settings.Default.UseCustomMElocation)
            {
                // Get Url from settings
                webServiceURL = IxraRel.Properties.Settings.Default.CustomMElocation;
                webServiceURL = webServiceURL.TrimEnd('/');
                webServiceURL = string.Format("{0}{1}", webServiceURL, "_Services/");
            }
            else
            {
                // Get Url from Registry
                webServiceURL = Manager.GetWebServiceUrlFromRegistry();
            }

            // Ensure Client properties
            this.clientProps.URL = webServiceURL;

            Log.Write(String.Format("Client Web Service URL: {0}", this.clientProps.URL));
        }

        /// <summary>
        /// Credentials are copied only when CredentialsStored is true; otherwise clientProps keeps
        /// whatever it held before. IgnoreSSLErros is refreshed on every call.
        /// </summary>
        private void SetCredentials()
        {
            Log.Write("Setting Config - Credentials");

            // Retrieve username and password from user settings
            if (IxraRel.Properties.Settings.Default.CredentialsStored)
            {
                // Check if settings were anything set
                Log.Write("Using credentials stored in user's settings");
                // The stored settings values are passed to the Enc properties unchanged.
                this.clientProps.EncUsername = IxraRel.Properties.Settings.Default.Username;
                this.clientProps.EncPassword = IxraRel.Properties.Settings.Default.Password;
                this.clientProps.Domain = IxraRel.Properties.Settings.Default.Domain;
                this.clientProps.IsWindowsAuth = IxraRel.Properties.Settings.Default.WindowsAuth;
            }
            this.clientProps.IgnoreSSLErros = IxraRel.Properties.Settings.Default.IgnoreSSLErrors;
        }

        /// <summary>
        /// Uses the same cutoff of major version 12 as LaunchConfig, which has already cached
        /// outlookMajorVersion before SetConfig can run.
        /// </summary>
        private void SetClientConfig()
        {
            if (this.outlookMajorVersion > 12)
                this.ClientConfigOutlook2010Later();
            else
                this.ClientConfigOutlook2007Earlier();
        }

        /// <summary>
        /// Runs synchronously on the pool task started by LaunchConfig, so the service calls happen
        /// off the host thread.
        /// </summary>
        private void ClientConfigOutlook2010Later()
        {
            // Outlook 2010 or later
            Log.Write("Setting client config on Outlook 2010 or later.");
            try
            {
                IClientAccessService configurationSetupClient = null;

                // Get WCF client
                WCFClient comms = new WCFClient(this.clientProps.IgnoreSSLErros);
                configurationSetupClient = comms.GetClient(this.clientProps);
                // A null client is treated as failed authentication and raised as a
                // CredentialsException for SetConfig to handle.
                if (configurationSetupClient == null)
                    throw new CredentialsException("Authentication failed whilst Setting Client Config.");

                // WCF Communication successful
                this.authSuccessed = true;

                //Read Configuration
                var configuration = configurationSetupClient.GetConfigurationSettings();

                // Save configuration settings
                this.SaveAddInSettings(configuration);

                // license check
                if (configuration.IsLicensed)
                {
                    // Set Outlook Configuration
                    this.LoadRibbonSettings();
                    // Enable Ribbon Controls if authentication is successful
                    EnableRibbonFeatures(true);
                }
                else
                {
                    // MEC Licensing expired - show notification message
                    this.ManageError(Resources.Addin_Title, Resources.Addin_Expired);

                    // Disable ribbon controls - end
                    EnableRibbonFeatures(false);
                    Log.Write("Warning: LANDETRO ZalriNia is expired! Ribbon Controls will be disabled");

                }
            }
            catch (Exception ex)
            {
                // Logs and rethrows, so the catch blocks in SetConfig decide between a credentials
                // request, timeout handling and generic handling.
                Log.Write(String.Format("Warning: Setting client config failed: {0}", ex));
                throw;
            }
        }

        /// <summary>
        /// For older Outlook versions, SetConfig reaches this method from the message handler, so
        /// the client lookup is moved to a BackgroundWorker and the outcome arrives in
        /// BgWorker_RunWorkerCompleted.
        /// </summary>
        private void ClientConfigOutlook2007Earlier()
        {
            try
            {
                // Outlook 2007 or older, use Invoke
                Log.Write("Setting client config on Outlook 2007 or earlier.");

                BackgroundWorker bgWorker = new BackgroundWorker();
                bgWorker.DoWork += new DoWorkEventHandler(BgWorker_DoWork);
                bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BgWorker_RunWorkerCompleted);
                bgWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                Log.Write(String.Format("Warning: Setting client config failed: {0}", ex));
            }
        }

        /// <summary>
        /// Runs on a worker thread. A failure is logged and leaves e.Result null, which the
        /// completion handler treats as failed authentication.
        /// </summary>
        private void BgWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Outlook 2007 or older, use Invoke
            Log.Write("Setting client config on Outlook 2007 or earlier - Running Background Worker.");
            try
            {
                IClientAccessService configurationSetupClient = null;

                // Get WCF client
                WCFClient comms = new WCFClient(this.clientProps.IgnoreSSLErros);
                configurationSetupClient = comms.GetClient(this.clientProps);
                e.Result = configurationSetupClient;
            }
            catch (Exception ex)
            {
                Log.Write(String.Format("Warning: Setting client config failed: {0}", ex));
            }
        }

        /// <summary>
        /// Reading e.Result throws when DoWork ended with an exception, so the read sits inside the
        /// try block.
        /// </summary>
        private void BgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Log.Write("Setting client config on Outlook 2007 or earlier - Background Worker Completed.");
            try
            {
                IClientAccessService configurationSetupClient = (IClientAccessService)e.Result;
                // The outcome is posted as a message rather than handled here, so the apply or
                // fail step runs through AddinModule_OnSendMessage.
                if (configurationSetupClient == null)
                    this.SendMessage(AddinModule.MSG_SETCONFIG_FAIL);
                else
                {
                    // The client is kept in configSetupClient because the apply message carries no
                    // data of its own.
                    this.configSetupClient = configurationSetupClient;
                    this.SendMessage(AddinModule.MSG_SETCONFIG_APPLY);
                }
            }
            catch (Exception ex)
            {
                Log.Write(String.Format("Warning: Setting client config failed: {0}", ex));
            }
        }

        /// <summary>
        /// The path taken for older Outlook versions when no service client was obtained; it ends
        /// in the same credentials request SetConfig makes on a CredentialsException.
        /// </summary>
        private void FailClientConfigOutlook2007Earlier()
        {
            Log.Write("Setting client config on Outlook 2007 or earlier - Requesting Credentials Form.");
            this.CredentialsFormRequest();
        }

        /// <summary>
        /// Mirrors the licensed and unlicensed handling of ClientConfigOutlook2010Later, but it
        /// logs exceptions instead of rethrowing them, because no SetConfig caller is waiting at
        /// this point.
        /// </summary>
        private void ApplyClientConfigOutlook2007Earlier()
        {
            Log.Write("Setting client config on Outlook 2007 or earlier - Applying client configuration.");
            try
            {
                // WCF Communication successful
                this.authSuccessed = true;

                //Read Configuration
                var configuration = this.configSetupClient.GetConfigurationSettings();

                // Save configuration settings
                this.SaveAddInSettings(configuration);

                // license check
                if (configuration.IsLicensed)
                {
                    // Set Outlook Configuration
                    this.LoadRibbonSettings();
                    // Enable Ribbon Controls if authentication is successful
                    EnableRibbonFeatures(true);
                }
                else
                {
                    // MEC Licensing expired - show notification message
                    this.ManageError(Resources.Addin_Title, Resources.Addin_Expired);

                    // Disable ribbon controls - end
                    EnableRibbonFeatures(false);
                    Log.Write("Warning: LANDETRO ZalriNia is expired! Ribbon Controls will be disabled");
                }
            }
            catch (Exception ex)
            {
                Log.Write(String.Format("Warning: Apply Client Config Outlook 2007 or earlier failed: {0}", ex));
            }
        }

        /// <summary>
        /// Maps each check result to a log entry. Only the two version-mismatch results show a
        /// message to the user, and the result is returned unchanged for SetConfig to compare with
        /// VersionCheck_OK.
        /// </summary>
        private WebServiceVersionCheck WebServiceVersionValidate()
        {
            // Web Service Version Check
            var versionCheck = this.WebServiceVersion();
            if (versionCheck == WebServiceVersionCheck.VersionCheck_OK)
                Log.Write("Web Service Check successful. Versions match!");
            else if (versionCheck == WebServiceVersionCheck.Serverhigher_Client_valid)
            {
                Log.Write("Warning: Web Service Check version failed. LANDETRO ZalriNia server is newer than SpamTag. Showing message.");
                ManageError(Resources.Addin_Title, Resources.WebService_NewerServer);
            }
            else if (versionCheck == WebServiceVersionCheck.Client_higher_Server_valid)
            {
                Log.Write("Warning: Web Service Check version failed. LANDETRO SpamTag client is newer than ZalriNia server. Showing message.");
                ManageError(Resources.Addin_Title, Resources.WebService_NewerClient);
            }
            else if (versionCheck == WebServiceVersionCheck.Time_Out)
                Log.Write("Warning: Web Service Check timed out.");
            else if (versionCheck == WebServiceVersionCheck.Communication_Fault)
                Log.Write("Warning: Web Service Check communication fault.");
            else if (versionCheck == WebServiceVersionCheck.Version_Check_Fail)
                Log.Write("Warning: Web Service Check version failed.");
            else
                Log.Write("Warning: Web Service Check failed with generic error.");

            return versionCheck;
        }

        /// <summary>
        /// Builds the service URL the same way SetClientUrl does, but into a local variable. Any
        /// exception while reading settings or the registry, or from the check itself, is reported
        /// as Invalid_Url.
        /// </summary>
        private WebServiceVersionCheck WebServiceVersion()
        {
            try
            {
                Log.Write("AddinModule::WebServiceVersion >>");
                string webServiceURL = string.Empty;
                if (IxraRel.Properties.Settings.Default.UseCustomMElocation)
                {
                    Log.Write("AddinModule::WebServiceVersion >> Using Custom ME Location");
                    // Get Url from settings
                    webServiceURL = IxraRel.Properties.Settings.Default.CustomMElocation;
                    webServiceURL = webServiceURL.TrimEnd('/');
                    webServiceURL = string.Format("{0}{1}", webServiceURL, "_Services/");
                }
                else
                {
                    Log.Write("AddinModule::WebServiceVersion >> Using Registry ME Location");
                    // Get Url from Registry
                    webServiceURL = Manager.GetWebServiceUrlFromRegistry();
                }

                // Uses the IgnoreSSLErrors setting directly, because SetCredentials has not yet
                // copied it into clientProps when this check runs.
                var versionCheck = Manager.WebServiceVersionTask(webServiceURL, IxraRel.Properties.Settings.Default.IgnoreSSLErrors);
                Log.Write("AddinModule::WebServiceVersion <<");
                return versionCheck;

            }
            catch (Exception ex)
            {
                Log.Write(String.Format("Web Service version check using: {0}", ex));
                return WebServiceVersionCheck.Invalid_Url;
            }
        }

        /// <summary>
        /// Copies the server flags into user settings and saves once at the end. Dependent flags
        /// are forced false when their parent action is disabled; for example, IsAddToSpamEnabled
        /// false clears both personal blocklist flags, whatever the server sent.
        /// </summary>
        private void SaveAddInSettings(OutlookPluginConfigurationSettings config)
        {
            Log.Write("Starting Configuration update...");
            // Part 1 - anti-spam actions
            if (config.IsAddToSpamEnabled)
            {
                // Add to Spam
                IxraRel.Properties.Settings.Default.AddToSpam = true;

                // Personal Blocklist
                IxraRel.Properties.Settings.Default.PersonalBlocklist = config.IsAddSenderToPBLEnabled;
                IxraRel.Properties.Settings.Default.PersonalBlocklistDomain = config.IsAddDomainToPBLEnabled;
            }
            else
            {
                // disable all else
                IxraRel.Properties.Settings.Default.AddToSpam = false;
                IxraRel.Properties.Settings.Default.PersonalBlocklist = false;
                IxraRel.Properties.Settings.Default.PersonalBlocklistDomain = false;
            }

            // The same rule applies to the legit side: when IsAddToLegitEnabled is false, the
            // whitelist and discussion list flags are cleared along with it.
            if (config.IsAddToLegitEnabled)
            {
                // Add to Legit
                IxraRel.Properties.Settings.Default.AddToLegit = true;

                // Personal Whitelist
                IxraRel.Properties.Settings.Default.PersonalWhitelist = config.IsAddSenderToPWLEnabled;
                IxraRel.Properties.Settings.Default.PersonalWhitelistDomain = config.IsAddDomainToPWLEnabled;

                // Discussion List
                IxraRel.Properties.Settings.Default.DiscussionList = config.IsAddEmailToDiscussionEnabled;
            }
            else
            {
                // disable all else
                IxraRel.Properties.Settings.Default.AddToLegit = false;
                IxraRel.Properties.Settings.Default.PersonalWhitelist = false;
                IxraRel.Properties.Settings.Default.PersonalWhitelistDomain = false;
                IxraRel.Properties.Settings.Default.DiscussionList = false;
            }

            // Move to Outlook Junk Folder
            IxraRel.Properties.Settings.Default.MoveToJunk = config.IsMoveToJunkEnabled;

            // Move to Outlook Inbox Folder
            IxraRel.Properties.Settings.Default.MoveToInbox = config.IsMoveToInboxEnabled;

            // Global Blocklist
            IxraRel.Properties.Settings.Default.GlobalBlocklist = config.IsAddToGlobalBLEnabled;

            // Global Whitelist
            IxraRel.Properties.Settings.Default.GlobalWhitelist = config.IsAddToGlobalWLEnabled;

            // Global Blocklist Domain
            if (config.IsAddToGlobalBLEnabled)
                IxraRel.Properties.Settings.Default.GlobalBlocklistDomain = true;
            else
                IxraRel.Properties.Settings.Default.GlobalBlocklistDomain = false;

            // Global Whitelist Domain
            if (config.IsAddToGlobalWLEnabled)
                IxraRel.Properties.Settings.Default.GlobalWhitelistDomain = true;
            else
                IxraRel.Properties.Settings.Default.GlobalWhitelistDomain = false;

            // Part 1b - anti-spam tools
            IxraRel.Properties.Settings.Default.OutlookJunkMESync = config.IsOutlookJunkSettingToME;
            IxraRel.Properties.Settings.Default.OutlookContactsMESync = config.IsOutlookContactsToMEPWL;

            // 01/03/2011 - Override Outlook Junk
            IxraRel.Properties.Settings.Default.OverrideOutlookJunk = config.IsOverrideOutlookJunkEnabled;
            // Both sync-once flags follow IsOverrideOutlookJunkEnabled, so a server that turns the
            // override off also clears any pending one-time sync.
            if (config.IsOverrideOutlookJunkEnabled)
            {
                // run these settings once - then tunr this switch off again
                IxraRel.Properties.Settings.Default.OutlookJunkMESyncOnce = true;
                IxraRel.Properties.Settings.Default.OutlookContactsMESyncOnce = true;
            }
            else
            {
                IxraRel.Properties.Settings.Default.OutlookJunkMESyncOnce = false;
                IxraRel.Properties.Settings.Default.OutlookContactsMESyncOnce = false;
            }

            // Part 2 - User Statistics
            IxraRel.Properties.Settings.Default.UserConsole = config.IsShowConsoleButton;
            IxraRel.Properties.Settings.Default.ContextValue = config.ContextValue;

            // Persisting here means the values survive a restart even if a later step in SetConfig
            // fails.
            IxraRel.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Skipped when running on battery, and skipped after a successful launch.
        /// synchTasksLauched takes the return value of Synch, so a false result lets the next
        /// SetConfig try again.
        /// </summary>
        private void LaunchSynchTasks()
        {
            try
            {
                bool isOnBattery = IsOnBattery();
                if (isOnBattery)
                    Log.Write("Running on Battery. Synchronization Tasks will not be launched!");
                else
                {
                    if (this.synchTasksLauched)
                        Log.Write("Synchronization Tasks already launched!");
                    else
                    {
                        Log.Write("Launching Synchronization Tasks...");
                        // Configure Synchronization Tasks
                        this.InitSynchTasks();
                        // InitSynchTasks must run first, because it fills synchTasks before the
                        // list is handed to the manager.
                        this.synchTasksLauched = GetManager().Synch(this.synchTasks);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(String.Format("Error: Launch Synch Tasks failed with error: {0}", ex.ToString()));
            }
        }
        #endregion
    }
}
