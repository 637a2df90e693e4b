// Stand-in for Add-in Express's ADXAddinModule: the add-in module Outlook loads; Connect is the host's side.
using System;
using System.ComponentModel;
using System.Threading;
using Microsoft.Win32;

namespace AddinExpress.MSO
{
    public delegate void ADXEvents_EventHandler(object sender, EventArgs e);
    public delegate void ADXSendMessage_EventHandler(object sender, ADXSendMessageEventArgs e);

    public class ADXSendMessageEventArgs : EventArgs
    {
        public ADXSendMessageEventArgs(int message) { Message = message; }
        public int Message { get; private set; }
    }

    [Flags]
    public enum ADXOfficeHostApp { ohaExcel = 1, ohaWord = 2, ohaOutlook = 4, ohaPowerPoint = 8, ohaAccess = 16 }

    public class ADXAddinModule : Component
    {
        private SynchronizationContext hostContext;

        public static ADXAddinModule CurrentInstance { get; private set; }

        public object HostApplication { get; private set; }
        public string AddinName { get; set; }
        public bool RegisterForAllUsers { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }

        public event ADXEvents_EventHandler AddinInitialize;
        public event ADXSendMessage_EventHandler OnSendMessage;

        public virtual IContainer GetContainer() { return null; }

        /// <summary>
        /// This stub has an empty body, unlike Add-in Express, which removes the command bar
        /// controls the add-in created.
        /// </summary>
        public virtual void UninstallControls() { }

        /// <summary>Registers the module as an Outlook add-in loaded at start (LoadBehavior 3).</summary>
        public static void ADXRegister(Type t)
        {
            // This stub writes only Outlook's key under the current user and ignores
            // RegisterForAllUsers and SupportedApps, unlike Add-in Express, which honours both.
            using (var key = Registry.CurrentUser.CreateSubKey(AddinKey(t)))
            {
                key.SetValue("FriendlyName", t.FullName);
                key.SetValue("LoadBehavior", 3);
            }
        }

        public static void ADXUnregister(Type t)
        {
            Registry.CurrentUser.DeleteSubKeyTree(AddinKey(t), false);
        }

        private static string AddinKey(Type t)
        {
            return @"Software\Microsoft\Office\Outlook\Addins\" + t.FullName;
        }

        /// <summary>Posts a message to the module: it arrives as OnSendMessage on the host's thread.</summary>
        public void SendMessage(int message)
        {
            SendOrPostCallback raise = state => { var handler = OnSendMessage; if (handler != null) handler(this, new ADXSendMessageEventArgs(message)); };
            if (hostContext != null)
                hostContext.Post(raise, null);
            else
                raise(null);
        }

        /// <summary>The host's side: Outlook connects the module on its main thread.</summary>
        public void Connect(object hostApplication)
        {
            HostApplication = hostApplication;
            CurrentInstance = this;
            hostContext = SynchronizationContext.Current;
            var handler = AddinInitialize;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
