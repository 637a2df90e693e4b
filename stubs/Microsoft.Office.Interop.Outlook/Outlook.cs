// Stand-in for the Outlook object model interop (Microsoft.Office.Interop.Outlook): the interfaces and members the add-in uses.
using System.Collections;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// Only six default folders are declared in this stub, while Outlook's OlDefaultFolders
    /// enumeration has many more, such as the calendar and drafts folders.
    /// </summary>
    public enum OlDefaultFolders { olFolderDeletedItems = 3, olFolderOutbox = 4, olFolderSentMail = 5, olFolderInbox = 6, olFolderContacts = 10, olFolderJunk = 23 }

    public interface _Application
    {
        string Version { get; }
        NameSpace Session { get; }
        Microsoft.Office.Core.LanguageSettings LanguageSettings { get; }
        Explorer ActiveExplorer();
        Inspector ActiveInspector();
        object ActiveWindow();
    }

    public interface Application : _Application { }

    public interface NameSpace
    {
        object MAPIOBJECT { get; }
        MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType);
        object GetItemFromID(string EntryIDItem, object EntryIDStore);
    }

    public interface Explorer
    {
        Selection Selection { get; }
        MAPIFolder CurrentFolder { get; }
    }

    public interface Inspector
    {
        object CurrentItem { get; }
    }

    public interface Selection : IEnumerable
    {
        int Count { get; }
        object this[object Index] { get; }
    }

    public interface MAPIFolder
    {
        string Name { get; }
        string StoreID { get; }
        Items Items { get; }
    }

    public interface Folder : MAPIFolder { }

    public interface Items : IEnumerable
    {
        int Count { get; }
    }

    public interface MailItem
    {
        string EntryID { get; }
        string Subject { get; }
        string SenderEmailType { get; }
        string SenderEmailAddress { get; }
        bool Sent { get; }
        object Parent { get; }
    }

    public interface ContactItem
    {
        string Email1Address { get; }
    }
}
