/*
 * Turns saved Properties.Settings flags into the visibility and enabled state of the add-in's
 * ribbon and context-menu controls, and opens the credentials, settings, about, help and user
 * console windows. The credentials and settings forms are reused through a stored window handle
 * and a "displayed" flag. Their FormClosing handlers write accepted values back to the settings
 * store, copy them into the shared clientProps, push that to the manager and call LaunchConfig.
 * Authenticated depends on the authSuccessed field that the credentials closing handler sets.
 * Notifications raised by Notify are shown on the UI thread through synchronizationContext, and
 * help and console addresses come from either the custom location setting or the registry value
 * that Manager returns.
 */
using AddinExpress.MSO;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using MEC.Outlook.Core;
using MEC.Outlook.Forms;
using ResourcesLangs = IxraRel.Properties.Langs;

namespace IxraRel
{
    public partial class AddinModule : AddinExpress.MSO.ADXAddinModule
    {
        #region Private methods

        /// <summary>
        /// Builds synchTasks only on the first call; later calls find it non-null and change
        /// nothing. The persistent flags give the baseline, and each "Once" flag turns its task on
        /// for this session only, then is cleared and saved so the next start falls back to the
        /// persistent flag. Example: OutlookJunkMESync false with OutlookJunkMESyncOnce true gives
        /// OutlookToMECSynch true now, and false after the next start.
        /// </summary>
        private void InitSynchTasks()
        {
            Log.Write("Getting Synch Tasks settings...");
            if (synchTasks == null)
            {
                // The first time the Request Config task is executed the outlook junk setting is applied.
                synchTasks = new SynchTasks();
                synchTasks.OutlookToMECSynch = Properties.Settings.Default.OutlookJunkMESync;
                synchTasks.OutlookContactsSynch = Properties.Settings.Default.OutlookContactsMESync;

                if (Properties.Settings.Default.OutlookJunkMESyncOnce)
                {
                    synchTasks.OutlookToMECSynch = true;
                    Properties.Settings.Default.OutlookJunkMESyncOnce = false;
                    // Saved straight away, so the one-time request is used up even if the settings
                    // are never saved again this session.
                    Properties.Settings.Default.Save();
                    Log.Write("Outlook Junk to ME Synch Task was set to run once. This task will be set off now.");
                }

                if (Properties.Settings.Default.OutlookContactsMESyncOnce)
                {
                    synchTasks.OutlookContactsSynch = true;
                    Properties.Settings.Default.OutlookContactsMESyncOnce = false;
                    Properties.Settings.Default.Save();
                    Log.Write("Outlook Contacts to ME Synch Task was set to run once. This task will be set off now.");
                }
            }
        }

        /// <summary>
        /// Copies each feature flag onto every control that offers that feature: the rbtn ribbon
        /// buttons, their RM twins, the btn buttons and the ctx context-menu entries. Spam and ham
        /// controls are first hidden and then shown again depending on AddToSpam, AddToLegit and on
        /// which list buttons are visible. Because of that, the list-button lines must stay above
        /// the spam and ham checks.
        /// </summary>
        private void LoadRibbonSettings()
        {
            //http://addinexpress.com/kb/programming/technical/access-ribbon-controls.html
            //http://msdn.microsoft.com/library/dd465465.aspx#Sectiong2
            
            Log.Write("Entering Load Ribbon Settings...");

            // The chained assignment sets the RM control from the setting and then gives the main
            // control the same value, so a pair can never disagree.
            rbtnAddToBlockList.Visible = rbtnAddToBlockListRM.Visible = Properties.Settings.Default.PersonalBlocklist;

            rbtnAddToWhiteList.Visible = rbtnAddToWhiteListRM.Visible = Properties.Settings.Default.PersonalWhitelist;

            rbtnAddDomainToBlockList.Visible = rbtnAddDomainToBlockListRM.Visible = Properties.Settings.Default.PersonalBlocklistDomain;

            rbtnAddDomainToWhiteList.Visible = rbtnAddDomainToWhiteListRM.Visible = Properties.Settings.Default.PersonalWhitelistDomain;

            rbtnAddToGlobalBlockList.Visible = rbtnAddToGlobalBlockListRM.Visible = Properties.Settings.Default.GlobalBlocklist;

            rbtnAddToGlobalWhiteList.Visible = rbtnAddToGlobalWhiteListRM.Visible = Properties.Settings.Default.GlobalWhitelist;

            rbtnAddDomainToGlobalBlockList.Visible = rbtnAddDomainToGlobalBlockListRM.Visible = Properties.Settings.Default.GlobalBlocklistDomain;

            rbtnAddDomainToGlobalWhiteList.Visible = rbtnAddDomainToGlobalWhiteListRM.Visible = Properties.Settings.Default.GlobalWhitelistDomain;
            
            rbtnDiscussionList.Visible = rbtnDiscussionListRM.Visible = Properties.Settings.Default.DiscussionList;

            rbtnConsole.Visible = Properties.Settings.Default.UserConsole;

            //by default leave single Spam/Ham buttons disabled.
            //rbtnSpamSingle is normally only visible (when the Spam option is selected to show some action)
            rbtnSpamSingle.Visible = false;
            rbtnSpamSingleRM.Visible = false;
            rbtnCtxSpamSingle.Visible = false;
            rbtnCtxSpam.Visible = false;

            rbtnHamSingle.Visible = false;
            rbtnHamSingleRM.Visible = false;
            rbtnCtxHamSingle.Visible = false;
            rbtnCtxHam.Visible = false;

            // With AddToSpam on, the spam control that offers list options is shown, unless all
            // four block-list buttons are hidden; then the single spam button takes its place.
            // Example: only PersonalBlocklist true gives rbtnSpam visible and rbtnSpamSingle
            // hidden; all four false gives the reverse. With AddToSpam off, rbtnSpam and
            // rbtnSpamRM are not set here, while the single and ctx variants stay hidden from the
            // reset above.
            if (Properties.Settings.Default.AddToSpam == true)
            {
                rbtnSpam.Visible = true;
                rbtnSpamRM.Visible = true;
                rbtnCtxSpam.Visible = true;

                // Reads the Visible values set a few lines above, so it reflects the current
                // settings rather than the previous load.
                if (rbtnAddToBlockList.Visible == false && rbtnAddDomainToBlockList.Visible == false && rbtnAddToGlobalBlockList.Visible == false && rbtnAddDomainToGlobalBlockList.Visible == false)
                {
                    rbtnSpamSingle.Visible = true;
                    rbtnSpamSingleRM.Visible = true;
                    rbtnCtxSpamSingle.Visible = true;

                    rbtnSpam.Visible = false;
                    rbtnSpamRM.Visible = false;
                    rbtnCtxSpam.Visible = false;
                }
            }

            // Same rule as for spam, but five buttons count as a choice here: the four allow-list
            // buttons and the discussion list button.
            if (Properties.Settings.Default.AddToLegit == true)
            {
                rbtnHam.Visible = true;
                rbtnHamRM.Visible = true;
                rbtnCtxHam.Visible = true;

                if (rbtnAddToWhiteList.Visible == false && rbtnAddDomainToWhiteList.Visible == false && rbtnAddToGlobalWhiteList.Visible == false && rbtnAddDomainToGlobalWhiteList.Visible == false && rbtnDiscussionList.Visible == false)
                {
                    rbtnHamSingle.Visible = true;
                    rbtnHamSingleRM.Visible = true;
                    rbtnCtxHamSingle.Visible = true;

                    rbtnHam.Visible = false;
                    rbtnHamRM.Visible = false;
                    rbtnCtxHam.Visible = false;
                }
            }

            // The btn set follows the same list flags. Unlike the rbtn set, btnSpam and btnHam
            // have no single variant, so they depend only on AddToSpam and AddToLegit.
            btnAddToBlockList.Visible = btnAddToBlockListRM.Visible = Properties.Settings.Default.PersonalBlocklist;

            btnAddToWhiteList.Visible = btnAddToWhiteListRM.Visible = Properties.Settings.Default.PersonalWhitelist;

            btnAddDomainToBlockList.Visible = btnAddDomainToBlockListRM.Visible = Properties.Settings.Default.PersonalBlocklistDomain;

            btnAddDomainToWhiteList.Visible = btnAddDomainToWhiteListRM.Visible = Properties.Settings.Default.PersonalWhitelistDomain;

            btnAddToGlobalBlockList.Visible = btnAddToGlobalBlockListRM.Visible = Properties.Settings.Default.GlobalBlocklist;

            btnAddToGlobalWhiteList.Visible = btnAddToGlobalWhiteListRM.Visible = Properties.Settings.Default.GlobalWhitelist;

            btnAddDomainToGlobalBlockList.Visible = btnAddDomainToGlobalBlockListRM.Visible = Properties.Settings.Default.GlobalBlocklistDomain;

            btnAddDomainToGlobalWhiteList.Visible = btnAddDomainToGlobalWhiteListRM.Visible = Properties.Settings.Default.GlobalWhitelistDomain;

            btnDiscussionList.Visible = btnDiscussionListRM.Visible = Properties.Settings.Default.DiscussionList;

            btnConsole.Visible = Properties.Settings.Default.UserConsole;

            if (Properties.Settings.Default.AddToSpam == true)
            {
                btnSpam.Visible = true;
                btnSpamRM.Visible = true;
                btnCtxSpam.Visible = true;
                // popCtxSpam is switched together with the buttons, so the whole context popup
                // disappears when spam reporting is off.
                popCtxSpam.Visible = true;

            }
            else
            {
                btnSpam.Visible = false;
                btnSpamRM.Visible = false;
                btnCtxSpam.Visible = false;
                popCtxSpam.Visible = false;
            }

            if (Properties.Settings.Default.AddToLegit == true)
            {
                btnHam.Visible = true;
                btnHamRM.Visible = true;
                btnCtxHam.Visible = true;
                popCtxHam.Visible = true;
            }
            else
            {
                btnHam.Visible = false;
                btnHamRM.Visible = false;
                btnCtxHam.Visible = false;
                popCtxHam.Visible = false;
            }

            // Each list flag drives both the ribbon context entry and the popup context entry, so
            // the two context menus offer the same lists.
            rbtnCtxAddToBlockList.Visible = btnCtxAddToBlockList.Visible = Properties.Settings.Default.PersonalBlocklist;

            rbtnCtxAddToWhiteList.Visible = btnCtxAddToWhiteList.Visible = Properties.Settings.Default.PersonalWhitelist;

            rbtnCtxAddDomainToBlockList.Visible = btnCtxAddDomainToBlockList.Visible = Properties.Settings.Default.PersonalBlocklistDomain;

            rbtnCtxAddDomainToWhiteList.Visible = btnCtxAddDomainToWhiteList.Visible = Properties.Settings.Default.PersonalWhitelistDomain;

            rbtnCtxAddToGlobalBlockList.Visible = btnCtxAddToGlobalBlockList.Visible = Properties.Settings.Default.GlobalBlocklist;

            rbtnCtxAddToGlobalWhiteList.Visible = btnCtxAddToGlobalWhiteList.Visible = Properties.Settings.Default.GlobalWhitelist;

            rbtnCtxAddDomainToGlobalBlockList.Visible = btnCtxAddDomainToGlobalBlockList.Visible = Properties.Settings.Default.GlobalBlocklistDomain;

            rbtnCtxAddDomainToGlobalWhiteList.Visible = btnCtxAddDomainToGlobalWhiteList.Visible = Properties.Settings.Default.GlobalWhitelistDomain;

            rbtnCtxAddToDiscussionList.Visible = btnCtxDiscussionList.Visible = Properties.Settings.Default.DiscussionList;

            // Logging only; it records the flags that produced the visibility above.
            Log.Write(string.Format("Personal Blocklist available: {0}", Properties.Settings.Default.PersonalBlocklist));
            Log.Write(string.Format("Personal Whitelist available: {0}", Properties.Settings.Default.PersonalWhitelist));
            Log.Write(string.Format("Personal Blocklist Domain available: {0}", Properties.Settings.Default.PersonalBlocklistDomain));
            Log.Write(string.Format("Personal Whitelist Domain available: {0}", Properties.Settings.Default.PersonalWhitelistDomain));
            Log.Write(string.Format("Global Blocklist available: {0}", Properties.Settings.Default.GlobalBlocklist));
            Log.Write(string.Format("Global Whitelist available: {0}", Properties.Settings.Default.GlobalWhitelist));
            Log.Write(string.Format("Global Blocklist Domain available: {0}", Properties.Settings.Default.GlobalBlocklistDomain));
            Log.Write(string.Format("Global Whitelist Domain available: {0}", Properties.Settings.Default.GlobalWhitelistDomain));
            Log.Write(string.Format("Discussion available: {0}", Properties.Settings.Default.DiscussionList));
            Log.Write(string.Format("Spam available: {0}", Properties.Settings.Default.AddToSpam));
            Log.Write(string.Format("Ham available: {0}", Properties.Settings.Default.AddToLegit));
            Log.Write(string.Format("Outlook Junk Options to LANDETRO ZalriNia Synch: {0}", Properties.Settings.Default.OutlookJunkMESync));
            Log.Write(string.Format("Outlook Contacts to LANDETRO ZalriNia Personal Whitelist Synch: {0}", Properties.Settings.Default.OutlookContactsMESync));
            Log.Write(string.Format("User Console: {0}", Properties.Settings.Default.UserConsole));

            Log.Write("Updating Configuration finished!");

            Log.Write("Load Ribbon Settings finished!");
        }

        /// <summary>
        /// Sets the enabled state of the spam and ham controls as a group from flag. Only the group
        /// whose feature setting is on is touched, so a switched-off feature's controls keep their
        /// earlier enabled state. When both AddToLegit and AddToSpam are off, the context popup and
        /// the spam-tag menu are disabled whatever flag is, and nothing in this method enables them
        /// again. Exceptions are logged, not rethrown, so the caller always carries on.
        /// </summary>
        private void EnableRibbonFeatures(bool flag)
        {
            try
            {
                // if neither Spam nor Ham Message units are available, let's deactivate the plugin.
                if (!Properties.Settings.Default.AddToLegit && !Properties.Settings.Default.AddToSpam) 
                {
                    popCtxZalriNia.Enabled = false;
                    rMenuCtxSpamTag.Enabled = false;
                }

                if (Properties.Settings.Default.AddToLegit)
                {
                    rbtnHam.Enabled = flag;
                    rbtnHamSingle.Enabled = flag;
                    popHam.Enabled = flag;
                    popCtxHam.Enabled = flag;
                    rbtnCtxHam.Enabled = flag;
                }

                if (Properties.Settings.Default.AddToSpam)
                {
                    rbtnSpam.Enabled = flag;
                    rbtnSpamSingle.Enabled = flag;
                    popSpam.Enabled = flag;
                    popCtxSpam.Enabled = flag;
                    rbtnCtxSpam.Enabled = flag;
                }
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Error: Failure during Enable Ribbon Features: {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// RM counterpart of EnableRibbonFeatures. It covers only the RM ham and spam controls and
        /// never disables the context popup when both features are off.
        /// </summary>
        private void EnableRibbonRMFeatures(bool flag)
        {
            try
            {
                if (Properties.Settings.Default.AddToLegit) // Ham button visible if AddToLegit is true
                {
                    rbtnHamRM.Enabled = flag;
                    rbtnHamSingleRM.Enabled = flag;
                    popHamRM.Enabled = flag;
                }

                if (Properties.Settings.Default.AddToSpam) // Spam button visible if AddToSpam is true
                {
                    rbtnSpamRM.Enabled = flag;
                    rbtnSpamSingleRM.Enabled = flag;
                    popSpamRM.Enabled = flag;
                }
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Error: Failure during Enable Ribbon Features: {0}", ex.ToString()));
            }
        }
        /// <summary>
        /// Returns true without any UI once authSuccessed is set. Otherwise it shows the
        /// credentials form modally and returns the value that CredentialsForm_Closing wrote into
        /// authSuccessed while the dialog was open. If the form was already open and is only
        /// brought to the front, the call returns the current value at once, without waiting for
        /// the user.
        /// </summary>
        private bool Authenticated()
        {
            if (authSuccessed) return true;

            CredentialsFormRequest();

            return authSuccessed;
        }

        /// <summary>
        /// Reuses the open credentials form when authFormDisplayed is set and a handle is stored,
        /// finding the instance again with Control.FromHandle; otherwise it creates a new form and
        /// records its handle. A form that is already visible is focused asynchronously and left
        /// undisposed, because the modal loop that owns it is still running. A new form is shown
        /// with ShowDialog, which blocks until CredentialsForm_Closing has run.
        /// </summary>
        internal void CredentialsFormRequest()
        {
            Log.Write("Launching Credentials Form...");
            CredentialsForm cf = null;
            bool needsDispose = false;
            try
            {
                if (authFormDisplayed == true && authFormHandle != IntPtr.Zero)
                {
                    cf = Control.FromHandle(authFormHandle) as CredentialsForm;
                }
                else
                {
                    authFormDisplayed = true;
                    cf = new CredentialsForm(globalCulture);
                    // Reading Handle forces the window to be created, so the value stored in
                    // authFormHandle can be resolved by Control.FromHandle on a later call.
                    authFormHandle = cf.Handle; // An Exception will be thrown if the Handle property is not accessed, if not do it... and if you are disposing... leaves proccess in recursive infinite.
                }

                // The closing handler, not this method, saves the results and resets
                // authFormDisplayed.
                cf.FormClosing += new FormClosingEventHandler(CredentialsForm_Closing);

                string webServiceUrl = string.Empty;
                // For a custom location, trailing slashes are trimmed before "_Services/" is
                // appended, so both "base/" and "base" become "base_Services/".
                if (Properties.Settings.Default.UseCustomMElocation)
                {                    
                    webServiceUrl = Properties.Settings.Default.CustomMElocation;
                    webServiceUrl = webServiceUrl.TrimEnd('/');
                    webServiceUrl = String.Format("{0}{1}", webServiceUrl, "_Services/");
                }
                else
                {
                    webServiceUrl = Manager.GetWebServiceUrlFromRegistry();
                }
                cf.WebServiceUrl = webServiceUrl;

                // If the form is already shown, bring it to the front on its own thread
                if (cf.Visible)
                {
                    // Marks the form to be kept: the finally block disposes only when needsDispose
                    // is false, and this form still belongs to its open dialog.
                    needsDispose = true;
                    cf.BeginInvoke((MethodInvoker)(() =>
                    {
                        FocusForm(cf);
                    }));
                }
                else
                {
                    cf.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                // Clearing the flag makes the next request build a fresh form instead of looking
                // up a stale handle.
                authFormDisplayed = false;
                Log.Write(string.Format("Error: Failure during Credentials Input task: {0}", ex));
            }
            finally
            {
                if (cf != null && !needsDispose) cf.Dispose();
            }
        }

        /// <summary>
        /// Runs when the credentials form closes. Only when the user accepted and authentication
        /// succeeded does it store or drop the saved credentials, reset ContextValue to -1, refresh
        /// clientProps, push it to the manager and call LaunchConfig. On every path it clears
        /// authFormDisplayed and disposes the form, so the next request creates a new one.
        /// </summary>
        private void CredentialsForm_Closing(object sender, FormClosingEventArgs e)
        {
            CredentialsForm cf = null;
            try
            {
                cf = sender as CredentialsForm;
                if (cf.AcceptChanges)
                {
                    // Written whenever changes are accepted, so a failed attempt sets
                    // authSuccessed back to false, and Authenticated then returns false.
                    authSuccessed = cf.SuccessAuth;
                    if (authSuccessed)
                    {
                        //http://msdn.microsoft.com/en-us/library/ms995355.aspx
                        #region Clan up login values if permission is not given               
                        if (cf.SaveCredentials)
                        {
                            Properties.Settings.Default.Username = cf.EncryptedUsername;
                            Properties.Settings.Default.Password = cf.EncryptedPassword;
                            Properties.Settings.Default.Domain = cf.UserDomain;
                            Properties.Settings.Default.CredentialsStored = true;
                            Properties.Settings.Default.ContextValue = -1; // security reasons: reinit context (Ping dependent)
                            Properties.Settings.Default.Save();
                        }
                        else
                        {
                            // On this path only CredentialsStored and ContextValue change;
                            // Username, Password and Domain keep whatever values were already
                            // saved.
                            Properties.Settings.Default.CredentialsStored = false;
                            Properties.Settings.Default.ContextValue = -1; // security reasons: reinit context (Ping dependent)
                            Properties.Settings.Default.Save();
                        }
                        #endregion

                        //update clientProps for further requests (e.g. currentClientProps for ClientRequest task)
                        clientProps.IsWindowsAuth = false; // credentials are encrypted, so no Windows auth requested (credentials form data go first)
                        // clientProps is the shared object used by later requests. Pushing it
                        // before LaunchConfig means the configuration request runs with the
                        // credentials just entered.
                        clientProps.URL = cf.WebServiceUrl;
                        clientProps.EncUsername = cf.EncryptedUsername;
                        clientProps.EncPassword = cf.EncryptedPassword;
                        clientProps.Domain = cf.UserDomain;
                        GetManager().PushClient(clientProps);

                        LaunchConfig();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Error: Failure during Closing of Credentials Input task: {0}", ex));
            }
            finally
            {
                authFormDisplayed = false;
                cf.Dispose();
            }
        }

        /// <summary>
        /// Follows the same reuse pattern as CredentialsFormRequest. The form's Settings are
        /// re-read from the store on every call, including when an already open form is only
        /// brought to the front, which replaces the values it was showing.
        /// </summary>
        public void SettingsFormRequest()
        {
            Log.Write("Launching Settings Form...");
            SettingsForm sf = null;
            bool needsDispose = false;
            try
            {
                if (settingsFormDisplayed == true && settingsFormHandle != IntPtr.Zero)
                {
                    sf = Control.FromHandle(settingsFormHandle) as SettingsForm;
                }
                else
                {
                    settingsFormDisplayed = true;
                    sf = new SettingsForm(globalCulture);
                    settingsFormHandle = sf.Handle; // An Exception will be thrown if the Handle property is not accessed, if not do it... and if you are disposing... leaves proccess in recursive infinite.
                }

                sf.Settings = GetAddInSettings();
                sf.FormClosing += new FormClosingEventHandler(SettingsForm_Closing);

                // If the form is already shown, bring it to the front on its own thread
                if (sf.Visible)
                {
                    // Keeps the open form alive: the finally block disposes only when needsDispose
                    // is false.
                    needsDispose = true;
                    sf.BeginInvoke((MethodInvoker)(() =>
                    {
                        FocusForm(sf);
                    }));
                }
                else
                {
                    sf.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                settingsFormDisplayed = false;
                Log.Write(string.Format("Error: Failure during Settings Form task: {0}", ex));
            }
            finally
            {
                if (sf != null && !needsDispose) sf.Dispose();
            }
        }

        /// <summary>
        /// Reloads the persisted settings first, which drops any unsaved in-memory changes, then
        /// copies them into a new AddInSettings. DefaultMElocation always comes from the registry,
        /// while ClientProperties.URL is taken from CustomMElocation even when the custom location
        /// is off. If any read throws, the partly filled object is returned rather than null.
        /// </summary>
        private AddInSettings GetAddInSettings()
        {
            AddInSettings settings = new AddInSettings();
            try
            {
                Properties.Settings.Default.Reload();

                settings.UseCustomMElocation = Properties.Settings.Default.UseCustomMElocation;
                settings.CustomMElocation = Properties.Settings.Default.CustomMElocation;                
                settings.DefaultMElocation = Manager.GetWebServiceUrlFromRegistry();
                // ToLowerInvariant throws when Language is null; the catch below then returns the
                // settings filled only up to this point.
                settings.Language = Properties.Settings.Default.Language.ToLowerInvariant();
                settings.ClientProperties = new ClientServiceProps();
                settings.ClientProperties.Domain = Properties.Settings.Default.Domain;
                settings.ClientProperties.EncUsername = Properties.Settings.Default.Username;
                settings.ClientProperties.EncPassword = Properties.Settings.Default.Password;
                settings.ClientProperties.URL = Properties.Settings.Default.CustomMElocation;
                settings.ClientProperties.IgnoreSSLErros = Properties.Settings.Default.IgnoreSSLErrors;
                settings.ClientProperties.IsWindowsAuth = Properties.Settings.Default.WindowsAuth;
                settings.UseCustomMElocation = Properties.Settings.Default.UseCustomMElocation;
                settings.SaveCredentials = Properties.Settings.Default.CredentialsStored;
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Error: Failure Getting Add In Settings: {0}", ex));
            }

            return settings;
        }

        /// <summary>
        /// Runs when the settings form closes; nothing is changed unless the user accepted.
        /// Location, authentication mode, SSL option and language are saved, and credentials are
        /// saved or blanked according to SaveCredentials. clientProps is then refreshed from the
        /// form and pushed, and LaunchConfig is called. The finally block always clears
        /// settingsFormDisplayed and disposes the form.
        /// </summary>
        private void SettingsForm_Closing(object sender, FormClosingEventArgs e)
        {
            SettingsForm sf = null;
            try
            {
                sf = sender as SettingsForm;
                if (sf.AcceptChanges) 
                {
                    Properties.Settings.Default.UseCustomMElocation = sf.Settings.UseCustomMElocation;
                    Properties.Settings.Default.CustomMElocation = sf.Settings.CustomMElocation;
                    Properties.Settings.Default.WindowsAuth = sf.Settings.ClientProperties.IsWindowsAuth;
                    Properties.Settings.Default.IgnoreSSLErrors = sf.Settings.ClientProperties.IgnoreSSLErros;

                    //http://msdn.microsoft.com/en-us/library/ms995355.aspx
                    #region Clan up login values if permission is not given               
                    Properties.Settings.Default.CredentialsStored = sf.Settings.SaveCredentials;
                    if (sf.Settings.SaveCredentials)
                    {
                        Properties.Settings.Default.Username = sf.Settings.ClientProperties.EncUsername;
                        Properties.Settings.Default.Password = sf.Settings.ClientProperties.EncPassword;
                        Properties.Settings.Default.Domain = sf.Settings.ClientProperties.Domain;
                    }
                    else
                    {
                        // Blanks any earlier values, so nothing from a previous save stays in the
                        // stored settings when the user chose not to save credentials.
                        Properties.Settings.Default.Username = string.Empty;
                        Properties.Settings.Default.Password = string.Empty;
                        Properties.Settings.Default.Domain = string.Empty;
                    }
                    #endregion

                    Properties.Settings.Default.Language = sf.Settings.Language;
                    Properties.Settings.Default.Save();
                    
                    //update clientProps for further requests (e.g. currentClientProps for ClientRequest task)
                    clientProps.EncUsername = sf.Settings.ClientProperties.EncUsername;
                    // clientProps is filled from the form, not from the settings that may have
                    // just been blanked, so the entered credentials are used for this session even
                    // when they are not saved.
                    clientProps.EncPassword = sf.Settings.ClientProperties.EncPassword;
                    clientProps.Domain = sf.Settings.ClientProperties.Domain;
                    clientProps.URL = sf.Settings.ClientProperties.URL;
                    clientProps.IsWindowsAuth = sf.Settings.ClientProperties.IsWindowsAuth;
                    clientProps.IgnoreSSLErros = sf.Settings.ClientProperties.IgnoreSSLErros;
                    GetManager().PushClient(clientProps);
                    
                    LaunchConfig();
                }
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Error: Failure during Closing of WebService URL Settings task: {0}", ex));
            }
            finally 
            {
                settingsFormDisplayed = false;
                sf.Dispose();
            }
        }

        /// <summary>
        /// Builds the user console address and opens it. A custom location is used as it is. A
        /// registry value is split on '_' and its last piece replaced by "/", so "base_Services/"
        /// becomes "base/". The page path is then appended with exactly one slash between the two
        /// parts.
        /// </summary>
        public void UserConsoleRequest()
        {
            Log.Write("Launching User Console...");
            try
            {
                string userSettingsLocation = string.Empty;
                string webServiceUrl = string.Empty;

                if (Properties.Settings.Default.UseCustomMElocation)
                {                    
                    userSettingsLocation = Properties.Settings.Default.CustomMElocation;
                    Log.Write(String.Format("User Console: location from user settings: {0}", userSettingsLocation));
                }
                else
                {
                    userSettingsLocation = Manager.GetWebServiceUrlFromRegistry();
                    string[] webServiceUrlParts = userSettingsLocation.Split('_');
                    webServiceUrlParts[webServiceUrlParts.Length - 1] = "/";
                    userSettingsLocation = string.Join("", webServiceUrlParts);
                    Log.Write(String.Format("User Console: location from registry: {0}", userSettingsLocation));
                }

                #region Right format for URL construction
                webServiceUrl = string.Empty;
                // Adds a separator only when the base lacks one, so "base/" and "base" both give
                // "base/Pages/Default.aspx?UserConsole=true".
                if (userSettingsLocation.EndsWith("/"))
                {
                    webServiceUrl = String.Format("{0}{1}", userSettingsLocation, "Pages/Default.aspx?UserConsole=true");
                }
                else
                {
                    webServiceUrl = String.Format("{0}/{1}", userSettingsLocation, "Pages/Default.aspx?UserConsole=true");
                }
                #endregion

                Log.Write(String.Format("Launching User Console using: {0}", webServiceUrl));     
                if (Type.GetType("Mono.Runtime") != null) // Mono opens no address itself: the registered browser opens it, as for Help
                    Process.Start(Manager.GetDefaultBrowserPath(), string.Format("\"{0}\"", webServiceUrl));
                else
                    Process.Start(webServiceUrl);
            }
            catch (Exception ex)
            {
                settingsFormDisplayed = false;
                Log.Write(string.Format("Error: Failure launching User Console: {0}", ex));
            }
        }

        /// <summary>
        /// Builds the notification form on the calling thread and posts UpdateUI to
        /// synchronizationContext to show it. The form travels through the notificationForm field
        /// rather than the post state, which is null, so UpdateUI shows whichever form was assigned
        /// last.
        /// </summary>
        private void Notify(object sender, MessageItem messageItem)
        {
            try
            {
                notificationForm = new NotificationForm(messageItem.NotificationTitle, 
                    messageItem.Notification, GetNotificationType(messageItem.Result));
                synchronizationContext.Post(new SendOrPostCallback(UpdateUI), null); 
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Error: Failure during Notify: {0}", ex));
            }
        }

        private void UpdateUI(object state)
        {
            notificationForm.ShowNotification(3);
        }

        /// <summary>
        /// Maps a result to a notification style. Success and RequestDenied both show as SUCCESS,
        /// Warning as WARNING, and every other value falls through to ERROR.
        /// </summary>
        private NotificationType GetNotificationType(MEC.Configuration.Base.ClientAccessResult result)
        {
            if (result == MEC.Configuration.Base.ClientAccessResult.Success ||
                result == MEC.Configuration.Base.ClientAccessResult.RequestDenied)
            {
                return NotificationType.SUCCESS;
            }
            else if (result == MEC.Configuration.Base.ClientAccessResult.Warning)
            {
                return NotificationType.WARNING;
            }
            else // Error
            {
                return NotificationType.ERROR;
            }
        }

        /// <summary>
        /// Creates a new About form on every call, passes it a fresh settings snapshot for display
        /// and shows it modally; it is disposed once closed.
        /// </summary>
        internal void AboutFormRequest()
        {
            Log.Write("Launching About Form...");
            AboutForm af = null;
            try
            {
                af = new AboutForm();
                af.Settings = GetAddInSettings();
                af.ShowDialog();
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Error: Failure during About Box task: {0}", ex));
            }
            finally
            {
                af.Dispose();
            }
        }
        
        /// <summary>
        /// Chooses the help language from the Language setting, or from the registry when that
        /// setting is blank. Only the part before the first '-' names the folder, so "de-DE" opens
        /// Help/de/meplug.htm under the installation folder. The feature query from BuildHelpQuery
        /// follows '?', and the file URI is passed to the default browser.
        /// </summary>
        internal void HelpRequest()
        {
            Log.Write("Launching Help...");
            try
            {
                string cultureName = string.Empty;
                if (string.IsNullOrWhiteSpace(Properties.Settings.Default.Language))
                {
                    cultureName = Manager.GetLanguageFromRegistry(); // Currnet Outlook installed language
                }
                else
                {
                    cultureName = Properties.Settings.Default.Language;
                }

                string[] cultureNameParts = cultureName.Split('-');
                string helpPath = Path.Combine(Manager.GetInstallationFolder(), "Help", cultureNameParts[0], "meplug.htm");

                string queryHelp = BuildHelpQuery();

                string browserPath = Manager.GetDefaultBrowserPath();

                // The quotes keep a path with spaces together as a single browser argument.
                string helpPage = string.Format("\"file://{0}?{1}\"", helpPath, queryHelp);

                Log.Write(string.Format("Help URI called: {0}", helpPage));
                Process.Start(browserPath, helpPage);
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Error: Failure during Help task: {0}", ex));
            }
        }

        /// <summary>
        /// Adds one "KEY=0|" token for each switched-off feature; features that are on add nothing,
        /// so with everything enabled the result is empty. Tokens follow a fixed order: H, S, MTI,
        /// MTJ, DL, B, BD, W, WD, GB, GBD, GW, GWD, OOJ, CON. Example: AddToSpam false and
        /// PersonalBlocklist false gives "S=0|B=0|BD=0|". On error an empty string is returned, so
        /// the help page still opens.
        /// </summary>
        private string BuildHelpQuery()
        {
            try
            {
                StringBuilder querySB = new StringBuilder();

                if (!Properties.Settings.Default.AddToLegit) querySB.Append("H=0|");
                if (!Properties.Settings.Default.AddToSpam) querySB.Append("S=0|");                

                if (!Properties.Settings.Default.MoveToInbox) querySB.Append("MTI=0|");
                if (!Properties.Settings.Default.MoveToJunk) querySB.Append("MTJ=0|");
                if (!Properties.Settings.Default.DiscussionList) querySB.Append("DL=0|");

                // One list setting produces both the address token and the domain token, even
                // though the ribbon uses separate domain flags.
                if (!Properties.Settings.Default.PersonalBlocklist)
                {
                    querySB.Append("B=0|");
                    querySB.Append("BD=0|");
                }
                if (!Properties.Settings.Default.PersonalWhitelist)
                {
                    querySB.Append("W=0|");
                    querySB.Append("WD=0|");
                }

                if (!Properties.Settings.Default.GlobalBlocklist)
                {
                    querySB.Append("GB=0|");
                    querySB.Append("GBD=0|");
                }
                if (!Properties.Settings.Default.GlobalWhitelist)
                {
                    querySB.Append("GW=0|");
                    querySB.Append("GWD=0|");
                }

                if (!Properties.Settings.Default.OverrideOutlookJunk) querySB.Append("OOJ=0|");
                if (!Properties.Settings.Default.UserConsole) querySB.Append("CON=0|");
                
                return querySB.ToString();
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Error: Failure during Build Help Query: {0}", ex));
                return string.Empty;
            }
        }

        /// <summary>
        /// Shows a modal exclamation box with only an OK button. The log line is written after the
        /// user dismisses it, and a failure to show the box is only logged.
        /// </summary>
        private void ManageError(string title, string message)
        {
            try
            {
                MessageBox.Show(message, title,
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                Log.Write("Launching Message Window...");
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Error: Failure whilst showing Message Window: {0}", ex));
            }
        }
        #endregion
    }
}
