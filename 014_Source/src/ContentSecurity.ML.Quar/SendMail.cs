using System;
using System.Diagnostics;
using System.IO;

namespace ContentSecurity.ML.Quar
{
    using MEC.NotificationServices;

    internal class SendMail
    {
	    private static string _cat = "QuarQA";

	    public SendMail()
		{
		}

        /// <summary>
        /// Exceptions from reading the stream, the messaging calls or a null recipients array reach
        /// the caller, unlike SendNotification, which logs them and returns false.
        /// </summary>
        public static void SendWholeEMail(Stream fs, string sender, string[] recipients)
        {
            // use the NotificationService (MEC.NotificationServices) to send the message.

            // create the MessagingSubsystem object:
            long iLength = fs.Length;
            // The length is taken before reading and only used in the debug log.
            NotificationServices notifyservice = (NotificationServices)MEC.NotificationServices.NotificationServices.CreateInstance();
            MessagingSubsystem msgs = notifyservice.GetMessaging();
            int iMessage = msgs.CreateMessage();
            // The stream is copied in 5120-byte chunks. A 12000-byte stream gives writes of 5120,
            // 5120 and 1760 bytes.
            byte[] Data = new byte[5120];
            int c = 1;
            byte[] Data1;
            while (c > 0) {
                c = fs.Read(Data, 0, Data.Length);
                if (c <= 0) {
                    break;
                } else if (c != Data.Length) {   // write only the bytes actually read.
                    Data1 = new byte[c];
                    System.Array.Copy(Data, Data1, c);
                    msgs.Write(iMessage, Data1);
                    // A read shorter than the buffer ends the copy after that write.
                    break;
                } else {
                    msgs.Write(iMessage, Data);
                }
            }
            // The subject is read only after all data is written and flushed.
            msgs.Flush (iMessage);
            debug ("Message Written " + iLength.ToString ());

            // set Header
            string subject = msgs.GetHeader (iMessage, "subject");
            // The prefix is added on every call. "Hello" becomes "[SPAM] Hello".
            msgs.SetHeader(iMessage, "subject", "[SPAM] " + subject);

            //  set envelope
            MessageEnvelope envelope = new MessageEnvelope();
            envelope.Sender = sender;
            // An empty recipients array adds no recipient; a null one throws.
            foreach (string recp in recipients)
            {
                envelope.AddRecipient(recp);
            }

            msgs.Submit(iMessage, envelope);
        }

        /// <summary>
        /// Send out Notification regarding MEMS we inspected
        /// </summary>
        /// <param name="url">template url</param>
        /// <param name="sender">sender of notification</param>
        /// <param name="recipients">recipients of notification</param>
        /// <param name="xml">Properties of the notification (without <properties></properties>...)</param>
        /// <returns>succeed or not</returns>
        public static bool SendNotification(string url, string sender, string[] recipients, string xml)
        {
            bool rt;
            // Any exception from creation, template resolution or submission, including a null
            // recipients array, is logged and turned into false.
            try
            {
                // create the notification object
                NotificationServices notifyservice = (NotificationServices)MEC.NotificationServices.NotificationServices.CreateInstance();

                // create the notification object
                NotificationSubsystem notifs = notifyservice.GetNotifications();

                int iNotification = notifs.CreateNotification(url);

                // resolvetemplate
                notifs.ResolveTemplates(iNotification, xml);

                //  set envelope
                MessageEnvelope envelope = new MessageEnvelope();
                envelope.Sender = sender;
                foreach (string recp in recipients)
                {
                    envelope.AddRecipient(recp);
                }
                
                // submit the notification
                notifs.Submit(iNotification, envelope);
                rt = true;
            }
            catch (Exception e)
            {
                error(e.ToString());
                rt = false;
            }

            return rt;
        }

        /// <summary>
        /// Write message as 'debug' to the trace output ([QuarQA] category)
        /// </summary>
        /// <param name="msg">message body</param>
        private static void debug (string msg) { Trace.WriteLine(msg, _cat); }
        /// <summary>
        /// Write message as 'error' to the trace output ([QuarQA] category, prefixed with error:)
        /// </summary>
        /// <param name="msg">message body</param>
        private static void error (string msg) { Trace.WriteLine("error:" + msg, _cat);}
    }
}
