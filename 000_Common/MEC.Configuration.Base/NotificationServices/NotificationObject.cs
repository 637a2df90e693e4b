using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace MEC.NotificationServices
{
    /// <summary>
    /// A notification made from a template: "http://templates.landetro.com/&lt;path&gt;" is the file &lt;path&gt;.txt in the
    /// folder of the NotificationTemplatesFolder setting, whose first lines are the message headers (Subject: …), then an
    /// empty line and the body. The template's [NAME] placeholders are resolved before it is submitted.
    /// </summary>
    public class NotificationObject : IDisposable
    {
        private const string TemplateBase = "http://templates.landetro.com/";
        private string _text;

        public NotificationObject(string template)
        {
            if (!template.StartsWith(TemplateBase, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Unknown template " + template, "template");
            var file = Path.Combine(PickupFolder.Setting("NotificationTemplatesFolder"),
                template.Substring(TemplateBase.Length).Replace('/', Path.DirectorySeparatorChar) + ".txt");
            _text = File.ReadAllText(file);
        }

        /// <summary>Replaces each key of the table ("[PRODUCTNAME]") by its value.</summary>
        public void ResolveTemplates(Hashtable values)
        {
            foreach (DictionaryEntry value in values)
                _text = _text.Replace((string)value.Key, Convert.ToString(value.Value, CultureInfo.InvariantCulture));
        }

        /// <summary>Replaces [NAME] by the text of the element &lt;name&gt; of the &lt;properties&gt; document (the last one of that name).</summary>
        public void ResolveTemplates(string properties)
        {
            var values = new Hashtable();
            foreach (XElement e in XElement.Parse(properties).Elements())
                values["[" + e.Name.LocalName.ToUpperInvariant() + "]"] = e.Value;
            ResolveTemplates(values);
        }

        public void Submit(MessageEnvelope envelope)
        {
            var message = new StringBuilder();
            message.Append("From: ").Append(envelope.Sender).Append("\r\n");
            message.Append("To: ").Append(string.Join(", ", envelope.Recipients)).Append("\r\n");
            message.Append("Date: ").Append(DateTime.Now.ToString("r", CultureInfo.InvariantCulture)).Append("\r\n");
            message.Append("Content-Type: text/plain; charset=utf-8\r\n");
            message.Append(_text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            PickupFolder.Submit(envelope, Encoding.UTF8.GetBytes(message.ToString()));
        }

        public void Dispose()
        {
            _text = null;
        }
    }
}
