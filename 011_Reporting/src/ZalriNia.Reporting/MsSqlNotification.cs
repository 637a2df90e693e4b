/*
 * Throttles and sends a "reports SQL connection down" email using a named, machine-wide auto-reset
 * event. The static constructor creates or opens the event, and a newly created event starts
 * signaled. SendNotification takes the signal with a 1 ms wait, so once one caller in any process
 * sharing the event has taken it, others return silently until Set signals it again. The message
 * fills a template with the short product name from an ini file and the data source from the
 * connection string. It is sent from and to the administrator address read through a remoting
 * configuration service.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using LANDETRO.Common.Win.Localization;
using ZalriNia.Logger;
using MEC;
using MEC.ConfigurationServices;
using MEC.NotificationServices;

namespace ZalriNia.Reporting
{
    static class MsSqlNotification
    {
        /// <summary>
        /// The "Global\" prefix puts the event in the global kernel namespace, so processes in
        /// every session share one event.
        /// </summary>
        private const string EventName = "Global\\SqlConnNotifSent";

        private static readonly EventWaitHandle _ewhConnNotifySent;
        private static ILoggerEx _log;

        static MsSqlNotification()
        {
            _log = LogManager.GetLogger("ReportWriter");

            _log.Info(">> MsSqlNotification()");

            try
            {
                var sec = new EventWaitHandleSecurity();
                // Modify lets other accounts call Set, and Synchronize lets them wait on the
                // event.
                sec.AddAccessRule(new EventWaitHandleAccessRule("Everyone", EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow));

                _log.Info("Trying to create event...");

                bool createAndOpen;
                // initialState true arms a new event so the first send goes out; if the name
                // already exists, createAndOpen is false and the existing event keeps its current
                // state.
                _ewhConnNotifySent = new EventWaitHandle(true, EventResetMode.AutoReset, EventName, out createAndOpen, sec);
                if (!createAndOpen) // event already exists
                {
                    _log.Info("Trying to create event...FAILED");

                    _log.Info("Trying to open existing event...");

                    _ewhConnNotifySent = EventWaitHandle.OpenExisting(EventName, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize);

                    if (_ewhConnNotifySent != null)
                        _log.Info("Trying to open existing event...OPENED");
                    else
                        _log.Error("Trying to open existing event...FAILED");
                }
                else
                {
                    _log.Info("Trying to create event...CREATED");
                    // event is created.
                }
            }
            catch (Exception exc)
            {
                _log.Warn("Trying to create event...FAILED");

                _log.Warn("Exception: {0}", exc.ToString());

                // Creation can throw, for example when an existing event's access rules deny the
                // requested rights, so opening with only the two needed rights is tried instead.
                try
                {
                    _log.Info("Trying to open existing event...");

                    _ewhConnNotifySent = EventWaitHandle.OpenExisting(EventName, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize);

                    _log.Info("Trying to open existing event...OPENED");
                }
                catch (Exception ex)
                {
                    _log.Error("Trying to open existing event...FAILED");
                    _log.Error("Error: {0}", ex.ToString());
                }
            }

            _log.Info("<< MsSqlNotification()");
        }

        /// <summary>
        /// Signals the shared event again so the next SendNotification, in this or another process,
        /// can send.
        /// </summary>
        public static void Set()
        {
            _ewhConnNotifySent.Set();
        }

        public static void SendNotification(string connectionString)
        {
            // A successful wait resets the auto-reset event, which claims this notification.
            if (!_ewhConnNotifySent.WaitOne(1))
            {
                return;
            }

            _log.Info("SendNotification: Sending Notification for Reports SQL Server Connection Down...");
            try
            {
                // A malformed connection string throws here and is logged below, but the signal
                // stays consumed, so nothing is retried until Set.
                var builder = new SqlConnectionStringBuilder(connectionString);

                // ResolveTemplates replaces these placeholders in the template text; [DETAILS]
                // becomes the Data Source server name.
                var messageBodyVars = new Hashtable
                {
                    { "[PRODUCTNAME]", GetShortProductName() },
                    { "[DETAILS]", builder.DataSource },
                                  };

                var notifMessage = new NotificationObject(LocalizationProvider.GetLocalizedTemplateName("MEComplete") + "ReportsSQLConnDown");

                var messageEnv = new MessageEnvelope();
                messageEnv.Sender = GetAdministratorEmail();
                // The administrator is both sender and sole recipient.
                messageEnv.AddRecipient(messageEnv.Sender);

                notifMessage.ResolveTemplates(messageBodyVars);

                notifMessage.Submit(messageEnv);
            }
            catch (Exception exc)
            {
                _log.Error("Error Occured - Source: [{0}]", exc.Source);
                _log.Error("Error Occured - Error Message: [{0}]", exc.Message);
                _log.Error("Error Occured - Stack Trace: [{0}]", exc.StackTrace);
                _log.Error("Error Occured - Full: [{0}]", exc.ToString());
            }
            // Also logged after a failure, since the catch above does not rethrow.
            _log.Info("SendNotification: Sending Notification for Reports SQL Server Connection Down...ok");
        }

        private static string GetAdministratorEmail()
        {
            string toEmail;
            try
            {
                _log.Info("Retrieving administrator's email address...");
                var remotingActivator = new RemotingActivator();
                var emailConfig = (ConfigurationService)remotingActivator.GetObject(typeof(ConfigurationService));
                var ruleSet = emailConfig.Read(@"Rule://general/<General>");
                try
                {
                    // The finally block closes the rule set and uninitializes the service even if
                    // reading MANAGEREMAIL throws.
                    toEmail = ruleSet.GetValue("MANAGEREMAIL").ToString();

                    _log.Info(string.Format("Administrator's email address [{0}]", toEmail));
                }
                finally
                {
                    ruleSet.Close();
                    emailConfig.UnInit();
                }
                _log.Info("Retrieving administrator's email address...ok");
            }
            catch (Exception exception) when (LogException(exception))
            {
                throw;
            }

            return toEmail;
        }

        /// <summary>
        /// Used as an exception filter: it logs and returns false, so the filter never matches and
        /// the original exception propagates with its stack intact.
        /// </summary>
        private static bool LogException(Exception exception)
        {
            _log.Info("Error: Failed to retrieve administrator's email address: " + exception);
            return false;
        }

        private static string GetShortProductName()
        {
            _log.Info("GetShortProductName: Getting product name...");

            // The process working directory is used, not the assembly folder, so the ini is found
            // only if the process starts there.
            string baseDir = System.IO.Directory.GetCurrentDirectory();
            string regKeyFilePath = Path.Combine(baseDir, "registrykey.ini");

            _log.Info(string.Format("GetShortProductName: RegistryKey.ini Path [{0}]", regKeyFilePath));

            LANDETRORegistry regKeyIni = new LANDETRORegistry(regKeyFilePath);
            string shortProdName = regKeyIni.GetStringVal("StandardSchema\\CSEC\\ProductName\\", "Short");

            _log.Info(string.Format("GetShortProductName: Short product name [{0}]", shortProdName));

            _log.Info("GetShortProductName: Getting product name...ok");
            return shortProdName;
        }
    }


}
