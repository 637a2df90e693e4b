/*
 * Routes every toolbar, ribbon and context-menu command of the add-in to a handful of request
 * methods, and takes over Outlook's own Junk commands. Each mail command has two overloads, a
 * command-bar one taking only the sender and a ribbon one that forwards to it. Both reach
 * PerformAction with an AntiSpamAction, a flag that selects the sender's domain instead of the
 * address, and whether the mail is the one open in an inspector. IsReadMailCommand derives that
 * flag from the control's tag. Outlook's Junk commands are cancelled and replaced only while
 * Settings.Default.OverrideOutlookJunk is set; otherwise Outlook runs them unchanged. The fields
 * hold the designer components plus the state shared with the rest of the partial class:
 * connection properties, form handles, flags and culture.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using AddinExpress.MSO;
using MEC.Configuration.Base;
using MEC.Outlook.Core;
using MEC.Outlook.Forms;
using Microsoft.Office.Interop.Outlook;
using IxraRel.Properties;

namespace IxraRel
{
    /// <summary>
    ///   Add-in Express Add-in Module: construction, components, state and the handlers of the commands.
    /// </summary>
    [Guid("5C3A8E41-2F0B-4D6A-9B17-6E2D4F8A1C93"), ProgId("IxraRel.AddinModule")]
    public partial class AddinModule
    {
        // Messages the module posts to itself (OnSendMessage)
        private const int MSG_SETCONFIG = 0x0400 + 0x100;
        /// <summary>
        /// The base is 0x0400 + 0x100 = 0x500 (1280), so FAIL is 1281 and APPLY 1282; the three
        /// values must stay distinct because OnSendMessage tells them apart by value.
        /// </summary>
        private const int MSG_SETCONFIG_FAIL = MSG_SETCONFIG + 1;
        private const int MSG_SETCONFIG_APPLY = MSG_SETCONFIG + 2;

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Command-bar controls for the explorer window; the RM set further down belongs to the
        /// inspector that shows a read mail.
        /// </summary>
        private ADXOlExplorerCommandBar mecToolbar;
        private ADXCommandBarPopup popSpam;
        private ADXCommandBarButton btnSpam;
        private ImageList iconSpamList16x16;
        private ADXCommandBarButton btnAddToBlockList;
        private ADXCommandBarButton btnAddDomainToBlockList;
        private ADXCommandBarButton btnAddToGlobalBlockList;
        private ADXCommandBarButton btnAddDomainToGlobalBlockList;
        private ADXCommandBarPopup popHam;
        private ADXCommandBarButton btnHam;
        private ImageList iconHamList16x16;
        private ADXCommandBarButton btnAddToWhiteList;
        private ADXCommandBarButton btnAddDomainToWhiteList;
        private ADXCommandBarButton btnAddToGlobalWhiteList;
        private ADXCommandBarButton btnAddDomainToGlobalWhiteList;
        private ADXCommandBarButton btnDiscussionList;
        private ADXCommandBarPopup popOptions;
        private ADXCommandBarButton btnConsole;
        private ImageList iconOptionsList16x16;
        private ADXCommandBarButton btnSettings;
        private ADXCommandBarButton btnHelp;
        private ADXCommandBarButton btnAbout;
        private ImageList iconHamList;
        private ImageList iconOptionsList;
        private ImageList iconSpamList;
        private ADXOlInspectorCommandBar mecToolbarRM;
        private ADXCommandBarPopup popSpamRM;
        private ADXCommandBarButton btnSpamRM;
        private ADXCommandBarButton btnAddToBlockListRM;
        private ADXCommandBarButton btnAddDomainToBlockListRM;
        private ADXCommandBarButton btnAddToGlobalBlockListRM;
        private ADXCommandBarButton btnAddDomainToGlobalBlockListRM;
        private ADXCommandBarPopup popHamRM;
        private ADXCommandBarButton btnHamRM;
        private ADXCommandBarButton btnAddToWhiteListRM;
        private ADXCommandBarButton btnAddDomainToWhiteListRM;
        private ADXCommandBarButton btnAddToGlobalWhiteListRM;
        private ADXCommandBarButton btnAddDomainToGlobalWhiteListRM;
        private ADXCommandBarButton btnDiscussionListRM;
        /// <summary>
        /// Ribbon tabs: one for the explorer and one, with the RM suffix, for the read-message
        /// inspector, each repeating the same spam, ham, list and option buttons.
        /// </summary>
        private ADXRibbonTab mecRibbonTabOLExpl;
        private ADXRibbonGroup ribbonGroup;
        private ADXRibbonButton rbtnSpamSingle;
        private ADXRibbonSplitButton rbtnSpam;
        private ADXRibbonMenu rbtnSpamMenu;
        private ADXRibbonButton rbtnAddToBlockList;
        private ADXRibbonButton rbtnAddDomainToBlockList;
        private ADXRibbonButton rbtnAddToGlobalBlockList;
        private ADXRibbonButton rbtnAddDomainToGlobalBlockList;
        private ADXRibbonButton rbtnHamSingle;
        private ADXRibbonSplitButton rbtnHam;
        private ADXRibbonMenu rbtnHamMenu;
        private ADXRibbonButton rbtnAddToWhiteList;
        private ADXRibbonButton rbtnAddDomainToWhiteList;
        private ADXRibbonButton rbtnAddToGlobalWhiteList;
        private ADXRibbonButton rbtnAddDomainToGlobalWhiteList;
        private ADXRibbonButton rbtnDiscussionList;
        private ADXRibbonButton rbtnConsole;
        private ADXRibbonButton rbtnSettings;
        private ADXRibbonSplitButton rbtnHelp;
        private ADXRibbonMenu rbtnHelpAboutMenu;
        private ADXRibbonButton rbtnAbout;
        private ADXRibbonTab mecRibbonTabOLReadMsg;
        private ADXRibbonGroup ribbonGroupRM;
        private ADXRibbonButton rbtnSpamSingleRM;
        private ADXRibbonSplitButton rbtnSpamRM;
        private ADXRibbonMenu rbtnSpamMenuRM;
        private ADXRibbonButton rbtnAddToBlockListRM;
        private ADXRibbonButton rbtnAddDomainToBlockListRM;
        private ADXRibbonButton rbtnAddToGlobalBlockListRM;
        private ADXRibbonButton rbtnAddDomainToGlobalBlockListRM;
        private ADXRibbonButton rbtnHamSingleRM;
        private ADXRibbonSplitButton rbtnHamRM;
        private ADXRibbonMenu rbtnHamMenuRM;
        private ADXRibbonButton rbtnAddToWhiteListRM;
        private ADXRibbonButton rbtnAddDomainToWhiteListRM;
        private ADXRibbonButton rbtnAddToGlobalWhiteListRM;
        private ADXRibbonButton rbtnAddDomainToGlobalWhiteListRM;
        private ADXRibbonButton rbtnDiscussionListRM;
        private ADXOutlookAppEvents adxOutlookEvents;
        /// <summary>
        /// Context-menu versions of the same commands; the Ctx controls call the same handlers as
        /// the toolbar and ribbon ones.
        /// </summary>
        private ADXRibbonContextMenu mecRibbonContextMenu;
        private ADXRibbonMenuSeparator rMenuTopSeparator;
        private ADXRibbonMenu rMenuCtxSpamTag;
        private ADXRibbonButton rbtnCtxSpamSingle;
        private ADXRibbonSplitButton rbtnCtxSpam;
        private ADXRibbonMenu rMenuCtxSpam;
        private ADXRibbonButton rbtnCtxAddToBlockList;
        private ADXRibbonButton rbtnCtxAddDomainToBlockList;
        private ADXRibbonButton rbtnCtxAddToGlobalBlockList;
        private ADXRibbonButton rbtnCtxAddDomainToGlobalBlockList;
        private ADXRibbonButton rbtnCtxHamSingle;
        private ADXRibbonSplitButton rbtnCtxHam;
        private ADXRibbonMenu rMenuCtxHam;
        private ADXRibbonButton rbtnCtxAddToWhiteList;
        private ADXRibbonButton rbtnCtxAddDomainToWhiteList;
        private ADXRibbonButton rbtnCtxAddToGlobalWhiteList;
        private ADXRibbonButton rbtnCtxAddDomainToGlobalWhiteList;
        private ADXRibbonButton rbtnCtxAddToDiscussionList;
        /// <summary>
        /// Ribbon commands and built-in controls that hook Outlook's own Junk entries, so their
        /// clicks can be cancelled by the Junk handlers below.
        /// </summary>
        private ADXRibbonCommand cmdJunkAddToBlockList;
        private ADXRibbonCommand cmdJunkAddToWhiteList;
        private ADXRibbonCommand cmdJunkAddDomainToWhiteList;
        private ADXRibbonCommand cmdJunkAddToDiscussionList;
        private ADXRibbonCommand cmdJunkHam;
        private ADXBuiltInControl ctrlJunkHam;
        private ADXBuiltInControl ctrlJunkAddToDiscussionList;
        private ADXBuiltInControl ctrlJunkAddDomainToWhiteList;
        private ADXBuiltInControl ctrlJunkAddToWhiteList;
        private ADXBuiltInControl ctrlJunkAddToBlockList;
        private ADXBuiltInControl ctrlJunkOptions;
        private ADXRibbonCommand cmdJunkOptions;
        private ADXBuiltInControl ctrlJunkHamCommandBar;
        private ADXContextMenu mecToolbarContextMenu;
        private ADXCommandBarPopup popCtxZalriNia;
        private ADXCommandBarPopup popCtxSpam;
        private ADXCommandBarButton btnCtxSpam;
        private ADXCommandBarButton btnCtxAddToBlockList;
        private ADXCommandBarButton btnCtxAddDomainToBlockList;
        private ADXCommandBarButton btnCtxAddToGlobalBlockList;
        private ADXCommandBarButton btnCtxAddDomainToGlobalBlockList;
        private ADXCommandBarPopup popCtxHam;
        private ADXCommandBarButton btnCtxHam;
        private ADXCommandBarButton btnCtxAddToWhiteList;
        private ADXCommandBarButton btnCtxAddDomainToWhiteList;
        private ADXCommandBarButton btnCtxAddToGlobalWhiteList;
        private ADXCommandBarButton btnCtxAddDomainToGlobalWhiteList;
        private ADXCommandBarButton btnCtxDiscussionList;

        /// <summary>
        /// Starts at -1, which no real Outlook major version has.
        /// </summary>
        private int outlookMajorVersion = -1;
        private Manager manager;
        /// <summary>
        /// Created up front so that code reading the connection properties before the settings are
        /// loaded sees empty values rather than null.
        /// </summary>
        private ClientServiceProps clientProps = new ClientServiceProps();
        private IClientAccessService configSetupClient;
        private SynchTasks synchTasks;
        private bool synchTasksLauched;
        private bool calledHome;
        private bool authSuccessed;
        private bool authFormDisplayed;
        /// <summary>
        /// Handles rather than references are kept for the open forms; FormCleanUp finds each form
        /// again through Control.FromHandle, and a zero or stale handle there gives null and is
        /// skipped.
        /// </summary>
        private IntPtr authFormHandle;
        private bool settingsFormDisplayed;
        private IntPtr settingsFormHandle;
        private CultureInfo globalCulture;
        private NotificationForm notificationForm;
        private SynchronizationContext synchronizationContext;

        /// <summary>
        /// The components must exist before anything else runs; the settings are upgraded next and
        /// the culture is set last.
        /// </summary>
        public AddinModule()
        {
            InitializeComponent();
            UpgradeSettings();
            SetCulture();
        }

        #region Commands

        /// <summary>
        /// The one-argument overload serves command-bar controls; the ribbon overload below passes
        /// its sender on, so the tag check works for both kinds of control.
        /// </summary>
        private void Spam_OnClick(object sender)
        {
            this.PerformAction(AntiSpamAction.Spam, false, IsReadMailCommand(sender));
        }

        private void Spam_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            this.Spam_OnClick(sender);
        }

        private void Ham_OnClick(object sender)
        {
            this.PerformAction(AntiSpamAction.Ham, false, IsReadMailCommand(sender));
        }

        private void Ham_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            this.Ham_OnClick(sender);
        }

        private void AddToBlockList_OnClick(object sender)
        {
            this.PerformAction(AntiSpamAction.BlockList, false, IsReadMailCommand(sender));
        }

        private void AddToBlockList_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            this.AddToBlockList_OnClick(sender);
        }

        /// <summary>
        /// Same action as the sender variant, with useEmailDomain true so the whole domain of the
        /// sender is listed.
        /// </summary>
        private void AddDomainToBlockList_OnClick(object sender)
        {
            this.PerformAction(AntiSpamAction.BlockList, true, IsReadMailCommand(sender));
        }

        private void AddDomainToBlockList_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            this.AddDomainToBlockList_OnClick(sender);
        }

        private void AddToGlobalBlockList_OnClick(object sender)
        {
            this.PerformAction(AntiSpamAction.GlobalBlockList, false, IsReadMailCommand(sender));
        }

        private void AddToGlobalBlockList_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            this.AddToGlobalBlockList_OnClick(sender);
        }

        private void AddDomainToGlobalBlockList_OnClick(object sender)
        {
            this.PerformAction(AntiSpamAction.GlobalBlockList, true, IsReadMailCommand(sender));
        }

        private void AddDomainToGlobalBlockList_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            this.AddDomainToGlobalBlockList_OnClick(sender);
        }

        private void AddToWhiteList_OnClick(object sender)
        {
            this.PerformAction(AntiSpamAction.WhiteList, false, IsReadMailCommand(sender));
        }

        private void AddToWhiteList_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            this.AddToWhiteList_OnClick(sender);
        }

        private void AddDomainToWhiteList_OnClick(object sender)
        {
            this.PerformAction(AntiSpamAction.WhiteList, true, IsReadMailCommand(sender));
        }

        private void AddDomainToWhiteList_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            this.AddDomainToWhiteList_OnClick(sender);
        }

        private void AddToGlobalWhiteList_OnClick(object sender)
        {
            this.PerformAction(AntiSpamAction.GlobalWhiteList, false, IsReadMailCommand(sender));
        }

        private void AddToGlobalWhiteList_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            this.AddToGlobalWhiteList_OnClick(sender);
        }

        private void AddDomainToGlobalWhiteList_OnClick(object sender)
        {
            this.PerformAction(AntiSpamAction.GlobalWhiteList, true, IsReadMailCommand(sender));
        }

        private void AddDomainToGlobalWhiteList_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            this.AddDomainToGlobalWhiteList_OnClick(sender);
        }

        /// <summary>
        /// The discussion list has no domain variant: useEmailDomain is always false here.
        /// </summary>
        private void DiscussionList_OnClick(object sender)
        {
            this.PerformAction(AntiSpamAction.DiscussionList, false, IsReadMailCommand(sender));
        }

        private void DiscussionList_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            this.DiscussionList_OnClick(sender);
        }

        /// <summary>
        /// Console, settings, help and about ignore the sender, since they do not act on a mail.
        /// </summary>
        private void Console_OnClick(object sender)
        {
            this.UserConsoleRequest();
        }

        private void Console_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            this.UserConsoleRequest();
        }

        private void Settings_OnClick(object sender)
        {
            this.SettingsFormRequest();
        }

        private void Settings_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            this.SettingsFormRequest();
        }

        private void Help_OnClick(object sender)
        {
            this.HelpRequest();
        }

        private void Help_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            this.HelpRequest();
        }

        private void About_OnClick(object sender)
        {
            this.AboutFormRequest();
        }

        private void About_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            this.AboutFormRequest();
        }

        /// <summary>
        ///   The read-mail toolbar and ribbon controls carry the tag 1: they act on the mail open in the inspector.
        /// </summary>
        private static bool IsReadMailCommand(object sender)
        {
            // A sender of any other type leaves tag null; Convert.ToString(null) is the empty
            // string, so the result is false. A tag of "1", or the int 1 (which becomes "1"),
            // gives true; a tag of 2 or "0" gives false.
            var commandBarControl = sender as ADXCommandBarControl;
            var ribbonControl = sender as ADXRibbonComponent;
            object tag = commandBarControl != null ? commandBarControl.Tag : ribbonControl != null ? ribbonControl.Tag : null;
            return Convert.ToString(tag) == "1";
        }

        #endregion

        #region Outlook Junk commands taken over

        /// <summary>
        /// Setting e.Cancel to true stops Outlook's own command, and false lets it run. Ribbon
        /// handlers take the inspector flag from the context of the clicked control, while
        /// command-bar handlers take it from the window that is active at click time.
        /// </summary>
        private void CmdJunkAddToBlockList_OnAction(object sender, IRibbonControl control, bool pressed, ADXCancelEventArgs e)
        {
            e.Cancel = this.OverrideOutlookJunk(AntiSpamAction.BlockList, false, control.Context is Inspector);
        }

        private void CtrlJunkAddToBlockList_ActionEx(object sender, ADXCancelEventArgs e)
        {
            e.Cancel = this.OverrideOutlookJunk(AntiSpamAction.BlockList, false, this.OutlookApp.ActiveWindow() is Inspector);
        }

        private void CmdJunkAddToWhiteList_OnAction(object sender, IRibbonControl control, bool pressed, ADXCancelEventArgs e)
        {
            e.Cancel = this.OverrideOutlookJunk(AntiSpamAction.WhiteList, false, control.Context is Inspector);
        }

        private void CtrlJunkAddToWhiteList_ActionEx(object sender, ADXCancelEventArgs e)
        {
            e.Cancel = this.OverrideOutlookJunk(AntiSpamAction.WhiteList, false, this.OutlookApp.ActiveWindow() is Inspector);
        }

        private void CmdJunkAddDomainToWhiteList_OnAction(object sender, IRibbonControl control, bool pressed, ADXCancelEventArgs e)
        {
            e.Cancel = this.OverrideOutlookJunk(AntiSpamAction.WhiteList, true, control.Context is Inspector);
        }

        private void CtrlJunkAddDomainToWhiteList_ActionEx(object sender, ADXCancelEventArgs e)
        {
            e.Cancel = this.OverrideOutlookJunk(AntiSpamAction.WhiteList, true, this.OutlookApp.ActiveWindow() is Inspector);
        }

        private void CmdJunkAddToDiscussionList_OnAction(object sender, IRibbonControl control, bool pressed, ADXCancelEventArgs e)
        {
            e.Cancel = this.OverrideOutlookJunk(AntiSpamAction.DiscussionList, false, control.Context is Inspector);
        }

        private void CtrlJunkAddToDiscussionList_ActionEx(object sender, ADXCancelEventArgs e)
        {
            e.Cancel = this.OverrideOutlookJunk(AntiSpamAction.DiscussionList, false, this.OutlookApp.ActiveWindow() is Inspector);
        }

        private void CmdJunkHam_OnAction(object sender, IRibbonControl control, bool pressed, ADXCancelEventArgs e)
        {
            e.Cancel = this.OverrideOutlookJunk(AntiSpamAction.Ham, false, control.Context is Inspector);
        }

        private void CtrlJunkHam_ActionEx(object sender, ADXCancelEventArgs e)
        {
            e.Cancel = this.OverrideOutlookJunk(AntiSpamAction.Ham, false, this.OutlookApp.ActiveWindow() is Inspector);
        }

        private void CmdJunkOptions_OnAction(object sender, IRibbonControl control, bool pressed, ADXCancelEventArgs e)
        {
            e.Cancel = this.OverrideOutlookJunkOptions();
        }

        private void CtrlJunkOptions_ActionEx(object sender, ADXCancelEventArgs e)
        {
            e.Cancel = this.OverrideOutlookJunkOptions();
        }

        /// <summary>
        /// A second built-in Ham control for the command bar, handled exactly like CtrlJunkHam.
        /// </summary>
        private void CtrlJunkHamCommandBar_ActionEx(object sender, ADXCancelEventArgs e)
        {
            e.Cancel = this.OverrideOutlookJunk(AntiSpamAction.Ham, false, this.OutlookApp.ActiveWindow() is Inspector);
        }

        /// <summary>
        ///   Where the server overrides Outlook Junk, Outlook's own Junk command becomes the add-in's action.
        /// </summary>
        private bool OverrideOutlookJunk(AntiSpamAction action, bool useEmailDomain, bool readMailItem)
        {
            // With the setting off, this returns false: the add-in does nothing and Outlook
            // carries out its own Junk command.
            if (!Settings.Default.OverrideOutlookJunk)
                return false;

            // The action runs before true is returned, so Outlook's command is cancelled only
            // after the add-in has acted.
            this.PerformAction(action, useEmailDomain, readMailItem);
            return true;
        }

        /// <summary>
        ///   Where the server overrides Outlook Junk, the user's lists are kept in the user console.
        /// </summary>
        private bool OverrideOutlookJunkOptions()
        {
            // With the setting on, Outlook's Junk options are replaced by the user console; with
            // it off, Outlook's dialog opens as usual.
            if (!Settings.Default.OverrideOutlookJunk)
                return false;

            this.UserConsoleRequest();
            return true;
        }

        #endregion

        #region Forms

        /// <summary>
        /// Closes the authentication and settings forms if they are still open and disposes the
        /// notification form; a form whose handle is zero or no longer live is skipped.
        /// </summary>
        private void FormCleanUp()
        {
            foreach (IntPtr handle in new[] { this.authFormHandle, this.settingsFormHandle })
            {
                var form = Control.FromHandle(handle) as Form;
                if (form != null)
                    form.Close();
            }

            if (this.notificationForm != null)
                this.notificationForm.Dispose();
        }

        /// <summary>
        /// Activate gives the form focus, and BringToFront also raises it above the add-in's other
        /// windows.
        /// </summary>
        private static void FocusForm(Form form)
        {
            form.Activate();
            form.BringToFront();
        }

        #endregion

        /// <summary>
        ///   PowerStatus is not implemented on Mono: there the add-in counts as on mains power.
        /// </summary>
        private static bool IsOnBattery()
        {
            // Only Offline counts as battery power: Online and Unknown both give false, as does a
            // platform that throws NotImplementedException.
            try
            {
                return SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline;
            }
            catch (NotImplementedException)
            {
                return false;
            }
        }
    }
}
