// Stands in for the MiddleMan queue store: each queue is a folder under the MiddleMan folder, each message a file in it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace LANDETRO.ML.MiddleMan
{
    /// <summary>
    /// The queues named by the settings: &lt;MiddleManFolder&gt;/&lt;QueueNameBase&gt;1 … N and the recovery queue
    /// &lt;MiddleManFolder&gt;/&lt;QueueNameBase&gt;&lt;QueueNameRecovery&gt;. A message is a file "*.msg":
    /// &lt;message&gt;&lt;property name="…" type="String|Int32|Int64|UInt32|DateTime|Boolean|…"&gt;value&lt;/property&gt;…&lt;/message&gt;.
    /// A reader takes a message by renaming it to "*.rx"; commit deletes it, abort moves it to the recovery queue.
    /// </summary>
    internal class MiddleManQueues
    {
        public const string MessageExtension = ".msg";
        public const string ReceivingExtension = ".rx";

        public string[] Queues { get; private set; }
        public string RecoveryQueue { get; private set; }
        public bool RecoveryEnabled { get; private set; }
        private string _folder;

        public MiddleManQueues(IPropertyBag settings)
        {
            // The folder may be given Windows style; a relative one is in the program's folder.
            _folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                ((string)Read(settings, "MiddleManFolder")).Replace('\\', Path.DirectorySeparatorChar)));
            var name = (string)Read(settings, "QueueNameBase");
            var count = Convert.ToInt32(Read(settings, "NumberOfQueues") ?? 1);
            Queues = Enumerable.Range(1, count).Select(i => Path.Combine(_folder, name + i)).ToArray();
            RecoveryEnabled = Convert.ToBoolean(Read(settings, "RecoveryEnable") ?? false);
            RecoveryQueue = Path.Combine(_folder, name + (string)Read(settings, "QueueNameRecovery"));
            foreach (var queue in Queues.Concat(new[] { RecoveryQueue }))
                Directory.CreateDirectory(queue);
        }

        private static object Read(IPropertyBag settings, string name)
        {
            object value;
            settings.Read(name, out value, null);
            return value;
        }

        /// <summary>Gives back to their queue the messages a reader had taken and never finished.</summary>
        public void ReturnUnfinished(IEnumerable<string> queues)
        {
            foreach (var queue in queues)
                foreach (var file in Directory.GetFiles(queue, "*" + ReceivingExtension))
                    File.Move(file, Path.ChangeExtension(file, MessageExtension));
        }

        /// <summary>Takes the oldest message of the given files, or null when another reader took them all.</summary>
        public MiddleManRxMessage Take(IEnumerable<string> files)
        {
            foreach (var file in files)
            {
                var taken = Path.ChangeExtension(file, ReceivingExtension);
                try
                {
                    File.Move(file, taken);
                }
                catch (IOException)
                {
                    continue;
                }
                return new MiddleManRxMessage(this, taken, Load(taken));
            }
            return null;
        }

        public static IEnumerable<string> Messages(IEnumerable<string> queues)
        {
            return queues.SelectMany(q => Directory.GetFiles(q, "*" + MessageExtension))
                .OrderBy(f => File.GetLastWriteTimeUtc(f)).ThenBy(f => Path.GetFileName(f), StringComparer.Ordinal);
        }

        public void Log(string line)
        {
            File.AppendAllText(Path.Combine(_folder, "middleman.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + line + Environment.NewLine);
        }

        private static Dictionary<string, object> Load(string file)
        {
            var properties = new Dictionary<string, object>();
            foreach (var property in XDocument.Load(file).Root.Elements("property"))
            {
                var type = (TypeCode)Enum.Parse(typeof(TypeCode), (string)property.Attribute("type") ?? "String");
                properties[(string)property.Attribute("name")] = type == TypeCode.DateTime
                    ? DateTime.Parse(property.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                    : Convert.ChangeType(property.Value, type, CultureInfo.InvariantCulture);
            }
            return properties;
        }

        public static void Save(string file, IDictionary<string, object> properties, MIDDLEMAN_SEND_REASON reason)
        {
            var message = new XElement("message", new XAttribute("reason", reason),
                properties.Where(p => p.Value != null).Select(p => new XElement("property",
                    new XAttribute("name", p.Key),
                    new XAttribute("type", Type.GetTypeCode(p.Value.GetType())),
                    p.Value is DateTime ? ((DateTime)p.Value).ToString("o", CultureInfo.InvariantCulture) : Convert.ToString(p.Value, CultureInfo.InvariantCulture))));
            var temporary = file + ".tmp";
            message.Save(temporary);
            File.Move(temporary, file);
        }
    }
}
