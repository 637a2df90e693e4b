using MEC.Configuration.Base;

namespace MEC.Outlook.Core
{
    /// <summary>
    ///   The user's actions on a mail.
    /// </summary>
    public enum AntiSpamAction
    {
        Spam,
        Ham,
        BlockList,
        GlobalBlockList,
        WhiteList,
        GlobalWhiteList,
        DiscussionList
    }

    /// <summary>
    ///   One action on one mail, dispatched to the server, with the server's answer.
    /// </summary>
    public class MessageItem
    {
        public string EntryID { get; set; }
        public string StoreID { get; set; }
        public AntiSpamAction Action { get; set; }
        public bool UseEmailDomain { get; set; }

        /// <summary>Whether the sender and subject have been read from the mail.</summary>
        public bool Sanitized { get; set; }
        public string SenderEmailAddress { get; set; }
        public string Subject { get; set; }

        public ClientAccessResult Result { get; set; }
        public string NotificationTitle { get; set; }
        public string Notification { get; set; }
    }

    /// <summary>
    ///   A sent mail open in inspectors: how many, and the action last taken on it.
    /// </summary>
    public class ProcessedMessage
    {
        public string EntryID { get; set; }
        public int RefCount { get; set; }
        public MessageItem Item { get; set; }
    }

    /// <summary>
    ///   Which of the user's Outlook lists are handed over to the server.
    /// </summary>
    public class SynchTasks
    {
        public bool OutlookToMECSynch { get; set; }
        public bool OutlookContactsSynch { get; set; }
    }

    public enum WebServiceVersionCheck
    {
        VersionCheck_OK,
        Serverhigher_Client_valid,
        Client_higher_Server_valid,
        Time_Out,
        Communication_Fault,
        Version_Check_Fail,
        Invalid_Url
    }
}
