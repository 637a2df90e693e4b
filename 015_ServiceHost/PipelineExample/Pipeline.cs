using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Runtime.Remoting;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.Serialization;
using LANDETRO.UserLookups;
using MEC;
using MEC.ConfigurationServices;

namespace PipelineExample
{
    /// <summary>The pipeline host as its plugins see it: the directory service is the user directory of the DSConnStr setting.</summary>
    public class PipelineHost : IHost
    {
        public object QueryForService(Services service)
        {
            var directory = new LANDETROUserDBClass();
            directory.Open((int)QueryStateEnum.QueryStateValues.QUERYSTATE_CONNECT, ConfigurationManager.AppSettings["DSConnStr"] ?? "directorytype=ad");
            return directory;
        }
    }

    /// <summary>
    /// The mail pipeline's part: loads a plugin and calls Init, hands it each mail with its scan result, honours what it
    /// returns, and calls Uninit. Usage (in the program's folder, with ML.Svc running):
    ///   PipelineExample.exe "Quar.QA.QuarantineAction, Quar.QA" mail.eml scan.xml [mail.eml scan.xml …]
    /// or, given only the plugin, it runs until the end of its input, taking a "mail.eml scan.xml" pair a line.
    /// A scan result is what the scanner found in the mail:
    ///   &lt;ScanResult Direction="0" Action="2048" PluginId="4" BlockReport="…"&gt; (direction, antispam action bits, the
    ///   plugin that blocked it) holding the threat report (&lt;ThreatReport&gt;), the mail's structure (&lt;messageobject&gt;)
    ///   and the rules it infringed (&lt;Rule Uri="…"&gt;&lt;Value Name="BLOCK" Type="Boolean"&gt;…, as in ProductSettings.xml).
    /// </summary>
    public static class Pipeline
    {
        public static int Main(string[] args)
        {
            RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
            IPlugin plugin = Load(args[0], new PipelineHost());
            if (plugin == null)
            {
                Console.WriteLine("{0} failed to initialize", args[0]);
                return 1;
            }
            for (int i = 1; i + 1 < args.Length; i += 2)
                Console.WriteLine(Process(plugin, args[i], args[i + 1]));
            string line;
            while (args.Length == 1 && (line = Console.ReadLine()) != null)
            {
                string[] files = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (files.Length == 2)
                    Console.WriteLine(Process(plugin, files[0], files[1]));
            }
            plugin.Uninit();
            return 0;
        }

        public static IPlugin Load(string typeName, IHost host)
        {
            var plugin = (IPlugin)Activator.CreateInstance(Type.GetType(typeName, true));
            return plugin.Init(host) ? plugin : null;
        }

        /// <summary>
        /// Puts the mail in the middle queue, builds its item, lets the plugin process it and drops it from the queue when the
        /// plugin discarded it or acted on it; says what became of it.
        /// </summary>
        public static string Process(IPlugin plugin, string mailFile, string scanResultFile)
        {
            string queue = Path.Combine(ConfigurationManager.AppSettings["ProductPath"], "MiddleQueue");
            Directory.CreateDirectory(queue);
            string queued = Guid.NewGuid().ToString("N") + ".eml";
            File.Copy(mailFile, Path.Combine(queue, queued));

            Hashtable rules;
            Item item = BuildItem(mailFile, XElement.Load(scanResultFile), queued, out rules);
            int action = Convert.ToInt32(item.Properties[ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION]);
            PluginFlags flags = 0;
            bool processed = plugin.ProcessItem(item, rules, ref flags);

            string actions = item.State.GetState(ItemStateSchema.ID_ACTION);
            int actionLeft = Convert.ToInt32(item.Properties[ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION]);
            bool discarded = (flags & PluginFlags.PLUGIN_FLAG_DISCARD) != 0;
            if (discarded || actions.Length > 0 || actionLeft != action)
                File.Delete(Path.Combine(queue, queued));
            return string.Format("{0}: {1}; actions [{2}]; action {3} -> {4}", Path.GetFileName(mailFile),
                !processed ? "failed" : discarded ? "discarded" : "processed", actions, action, actionLeft);
        }

        /// <summary>The item of a mail as the pipeline gives it: its headers, raw file and scan result, under the names both quarantine actions read.</summary>
        public static Item BuildItem(string mailFile, XElement scan, string queuedFile, out Hashtable rules)
        {
            string headers = Regex.Split(File.ReadAllText(mailFile), "\r?\n\r?\n")[0];
            Func<string, string> header = name =>
            {
                Match match = Regex.Match(headers, "^" + name + ":(.*(?:\r?\n[ \t].*)*)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                return match.Success ? Regex.Replace(match.Groups[1].Value, "\r?\n[ \t]", " ").Trim() : "";
            };
            Func<string, MailAddress[]> addresses = name =>
            {
                var list = new MailAddressCollection();
                if (header(name).Length > 0)
                    list.Add(header(name));
                return list.ToArray();
            };
            MailAddress sender = addresses("From").First();
            MailAddress[] to = addresses("To"), cc = addresses("Cc");
            DateTime date;
            if (!DateTime.TryParse(Regex.Replace(header("Date"), @"\s*\(.*\)$", ""), out date))
                date = DateTime.Now;
            string id = Guid.NewGuid().ToString("B").ToUpperInvariant();
            int pluginId = (int?)scan.Attribute("PluginId") ?? 0;
            string blockReport = (string)scan.Attribute("BlockReport") ?? "";
            XElement threats = scan.Element("ThreatReport"), structure = scan.Element("messageobject");

            var item = new Item();
            Hashtable p = item.Properties;
            p[ItemSchema.PROPID_ItemId] = id;
            p[ItemSchema.PROPID_ItemUniqueEmailId] = id;
            p[ItemSchema.PROPID_ItemMessageId] = header("Message-ID");
            p[ItemSchema.PROPID_ItemSubject] = header("Subject");
            p[ItemSchema.PROPID_ItemSenderEmailAddress] = sender.Address;
            p[ItemSchema.PROPID_ItemSenderName] = sender.DisplayName;
            p[ItemSchema.PROPID_ItemSenderAddrType] = "SMTP";
            p[ItemSchema.PROPID_ItemAddrTo] = string.Join(";", to.Select(a => "SMTP:" + a.Address));
            p[ItemSchema.PROPID_ItemAddrCc] = string.Join(";", cc.Select(a => "SMTP:" + a.Address));
            p[ItemSchema.PROPID_ItemDisplayTo] = header("To");
            p[ItemSchema.PROPID_ItemDisplayCc] = header("Cc");
            p[ItemSchema.PROPID_ItemDeliveryTime] = date;
            p[ItemSchema.PROPID_ItemScanDateTime] = DateTime.Now;
            p[ItemSchema.PROPID_ItemScanDirection] = (uint?)scan.Attribute("Direction") ?? 0;
            p[ItemSchema.PROPID_ItemScanResult] = threats == null ? 0 : threats.Elements("threat").Count();
            p[ItemSchema.PROPID_ItemSize] = (ulong)new FileInfo(mailFile).Length;
            p[ItemSchema.PROPID_ItemSourceClassId] = (uint)pluginId;
            p[ItemSchema.PROPID_ItemSourceId] = (uint)pluginId;
            p[ItemSchema.PROPID_ItemMultiPartType] = 0u;
            p[ItemSchema.PROPID_ItemPartCount] = structure == null ? 0u : (uint)structure.Descendants("partid").Count();
            p[ItemSchema.PROPID_ItemThreatReport] = threats == null ? "<ThreatReport />" : threats.ToString();
            p[ItemSchema.PROPID_ItemStructure] = structure == null ? "<messageobject />" : structure.ToString();
            p[ItemSchema.PROPID_ItemRawDataFile] = queuedFile;

            p[ItemSchema.MES_ACTIONS_PROP_CURRENT_ACTION] = (int?)scan.Attribute("Action") ?? 0;
            p[ItemSchema.MES_ACTIONS_PROP_MAIL_MESSAGE_ID] = header("Message-ID");
            p[ItemSchema.MES_ACTIONS_PROP_MAIL_SENDER] = new[] { sender.Address };
            p[ItemSchema.MES_ACTIONS_PROP_MAIL_SUBJECT] = header("Subject");
            p[ItemSchema.MES_ACTIONS_PROP_MAIL_BLOCK_REPORT] = blockReport;
            p[ItemSchema.MES_ACTIONS_PROP_MAIL_RECIPIENT_LIST] = to.Concat(cc).Select(a => a.Address).ToArray();
            p[ItemSchema.MES_ACTIONS_DEFINITIONS_NAMESPACE + "quarantine/pluginid"] = pluginId;
            p[ItemSchema.MES_ACTIONS_DEFINITIONS_NAMESPACE + "quarantine/processtime"] = DateTime.Now;
            p[ItemSchema.MES_ACTIONS_DEFINITIONS_NAMESPACE + "quarantine/emailid"] = id;

            rules = new Hashtable();
            var serializer = new XmlSerializer(typeof(Rule));
            foreach (XElement rule in scan.Elements("Rule"))
                rules[(string)rule.Attribute("Uri")] = (IRule)serializer.Deserialize(rule.CreateReader());
            return item;
        }
    }
}
