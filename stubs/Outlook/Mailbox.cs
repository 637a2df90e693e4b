// Stand-in for Outlook's object model: an application with one mailbox (folders of mails and contacts), an explorer and inspectors.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;

namespace Outlook
{
    public class OutlookApplication : Application, LanguageSettings
    {
        public OutlookApplication(string version, int uiLanguage)
        {
            Version = version;
            UILanguage = uiLanguage;
            Mailbox = new Mailbox();
            Explorer = new OutlookExplorer { CurrentFolder = Mailbox.Folder(OlDefaultFolders.olFolderInbox) };
        }

        public string Version { get; private set; }
        public int UILanguage { get; private set; }
        public Mailbox Mailbox { get; private set; }
        public OutlookExplorer Explorer { get; private set; }

        /// <summary>The inspector in front, or null when the explorer is.</summary>
        public OutlookInspector Inspector { get; set; }

        public NameSpace Session { get { return Mailbox; } }
        public LanguageSettings LanguageSettings { get { return this; } }
        public Explorer ActiveExplorer() { return Explorer; }
        public Inspector ActiveInspector() { return Inspector; }
        public object ActiveWindow() { return (object)Inspector ?? Explorer; }
        /// <summary>
        /// The UI language is returned for every Id here, whereas Outlook answers each kind
        /// (install, help, UI and so on) separately.
        /// </summary>
        public int get_LanguageID(MsoAppLanguageID Id) { return UILanguage; }
    }

    public class Mailbox : NameSpace
    {
        public const string StoreID = "0000000038A1BB1005E5101AA1BB08002B2A56C2";
        private readonly Dictionary<OlDefaultFolders, MailFolder> folders = new Dictionary<OlDefaultFolders, MailFolder>();

        public MailFolder Folder(OlDefaultFolders type)
        {
            MailFolder folder;
            if (!folders.TryGetValue(type, out folder))
                folders[type] = folder = new MailFolder(type.ToString().Substring("olFolder".Length));
            return folder;
        }

        /// <summary>The MAPI session is the mailbox here.</summary>
        public object MAPIOBJECT { get { return this; } }
        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) { return Folder(FolderType); }

        public object GetItemFromID(string EntryIDItem, object EntryIDStore)
        {
            // Only mails are searched, and only in folders already made by Folder. EntryIDStore
            // must be this mailbox's store ID, whereas Outlook finds any item and lets the store
            // ID be left out. A miss throws InvalidOperationException from First here, whereas
            // Outlook throws a COMException.
            return folders.Values.SelectMany(f => f.Contents).OfType<Mail>().First(m => m.EntryID == EntryIDItem && (string)EntryIDStore == StoreID);
        }
    }

    public class MailFolder : Folder, Items
    {
        public MailFolder(string name) { Name = name; Contents = new List<object>(); }

        public string Name { get; private set; }
        public string StoreID { get { return Mailbox.StoreID; } }
        public List<object> Contents { get; private set; }
        public Items Items { get { return this; } }
        public int Count { get { return Contents.Count; } }
        public IEnumerator GetEnumerator() { return Contents.GetEnumerator(); }

        public Mail Add(Mail mail) { mail.Parent = this; Contents.Add(mail); return mail; }
    }

    public class Mail : MailItem
    {
        public Mail(string entryId, string sender, string subject, bool sent)
        {
            EntryID = entryId;
            SenderEmailAddress = sender;
            SenderEmailType = "SMTP";
            Subject = subject;
            Sent = sent;
        }

        public string EntryID { get; private set; }
        public string Subject { get; private set; }
        public string SenderEmailType { get; private set; }
        public string SenderEmailAddress { get; private set; }
        public bool Sent { get; private set; }
        public object Parent { get; set; }
    }

    public class Contact : ContactItem
    {
        public Contact(string address) { Email1Address = address; }
        public string Email1Address { get; private set; }
    }

    public class OutlookExplorer : Explorer, Selection
    {
        public OutlookExplorer() { Selected = new List<object>(); }

        public List<object> Selected { get; private set; }
        public MAPIFolder CurrentFolder { get; set; }
        public Selection Selection { get { return this; } }
        public int Count { get { return Selected.Count; } }
        public object this[object Index] { get { return Selected[(int)Index - 1]; } }
        public IEnumerator GetEnumerator() { return Selected.GetEnumerator(); }
    }

    public class OutlookInspector : Inspector
    {
        public OutlookInspector(object item) { CurrentItem = item; }
        public object CurrentItem { get; private set; }
    }
}
