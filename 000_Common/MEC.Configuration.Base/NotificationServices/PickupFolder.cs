using System;
using System.Configuration;
using System.IO;
using System.Text;

namespace MEC.NotificationServices
{
    /// <summary>
    /// Hands messages to the mail server: each one is written as a file to the folder of the NotificationPickupFolder
    /// setting, its envelope in X-Sender/X-Receiver lines before the message.
    /// </summary>
    internal static class PickupFolder
    {
        public static string Path
        {
            get { return Setting("NotificationPickupFolder"); }
        }

        /// <summary>A folder named by a setting of this process, relative to its base folder.</summary>
        public static string Setting(string name)
        {
            var value = ConfigurationManager.AppSettings[name];
            if (string.IsNullOrEmpty(value))
                throw new ConfigurationErrorsException("The setting " + name + " is missing");
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, value);
        }

        public static string Submit(MessageEnvelope envelope, byte[] message)
        {
            if (string.IsNullOrEmpty(envelope.Sender) || envelope.Recipients.Count == 0)
                throw new ArgumentException("The envelope needs a sender and a recipient", "envelope");

            var head = new StringBuilder();
            head.Append("X-Sender: ").Append(envelope.Sender).Append("\r\n");
            foreach (var recipient in envelope.Recipients)
                head.Append("X-Receiver: ").Append(recipient).Append("\r\n");

            Directory.CreateDirectory(Path);
            var file = System.IO.Path.Combine(Path, Guid.NewGuid().ToString("N") + ".eml");
            var temporary = file + ".tmp";
            using (var stream = File.Create(temporary))
            {
                var bytes = Encoding.UTF8.GetBytes(head.ToString());
                stream.Write(bytes, 0, bytes.Length);
                stream.Write(message, 0, message.Length);
            }
            File.Move(temporary, file);
            return file;
        }
    }
}
