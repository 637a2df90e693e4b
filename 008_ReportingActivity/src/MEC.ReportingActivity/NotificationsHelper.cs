/*
 * Sends the administrator a notice that reporting is not working. The localized
 * "ReportingNotWorking" template is filled with the short product name read from the registry. The
 * administrator address serves as both sender and only recipient. Any failure while building or
 * submitting the notice is logged and swallowed, so callers never see an exception from it.
 */
using System;
using System.Collections;
using System.Configuration;
using Microsoft.Win32;
using LANDETRO.Common.Win.Localization;
using ZalriNia.Logger;
using MEC.NotificationServices;
using MEC.ReportingActivity;

namespace MEC.ReportingActivity
{
    public class NotificationsHelper
    {
        private static readonly ILoggerEx Log = LogManager.GetLogger("ReportingActivity");

        /// <summary>
        /// Called once per run of failed report-writer setups. Any exception is logged with its
        /// details and not rethrown.
        /// </summary>
        public static void SendNotificationReportsNotWorking(string administratorEmail)
        {
            Log.Info("SendNotificationReportsNotWorking >>");

            try
            {
                // The template name is the localized base name for "MEComplete" with
                // "ReportingNotWorking" appended.
                var templateFilename = LocalizationProvider.GetLocalizedTemplateName("MEComplete") + "ReportingNotWorking";
                var noticeObj = new NotificationObject(templateFilename);
                var messageObj = new MessageEnvelope
                {
                    Sender = administratorEmail
                };
                // The sender address is reused as the single recipient.
                messageObj.AddRecipient(messageObj.Sender);

                var templateVars = new Hashtable
                {
                    { "[PRODUCTNAME]", GetShortProductName() }
                };

                // Placeholders must be resolved before Submit so the sent text carries the product
                // name.
                noticeObj.ResolveTemplates(templateVars);
                noticeObj.Submit(messageObj);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to send notification (ReportsNotWorking): {0}", ex);
            }

            Log.Info("SendNotificationReportsNotWorking <<");
        }

        public static string GetShortProductName()
        {
            Log.Info("GetShortProductName: Getting product name...");
            string productPath = ConfigurationManager.AppSettings["ProductPath"];

            IniFile iniFile = new IniFile(productPath + "\\registrykey.ini");
            iniFile.Section = "registrykey";
            string usekey = iniFile.GetStrVal("usekey", "");

            // Reads HKLM; the using block closes the key on every return path.
            using (var key = Registry.LocalMachine.OpenSubKey(@"StandardSchema\MSECGW\ProductName\"))
            {
                if (key == null)
                {
                    // Fallback name when the product key does not exist.
                    return "LANDETRO ZalriNia";
                }

                // A missing "Short" value casts to null, so the method can return null.
                var shortProductName = (string)key.GetValue("Short");
                Log.Info("GetShortProductName: Short product name [" + shortProductName + "]");
                Log.Info("GetShortProductName: Getting product name...ok");

                return shortProductName;
            }
        }
    }
}
