using System.Runtime.Serialization;
using System.ServiceModel;

namespace MEC.Configuration.Base
{
    /// <summary>
    ///   The answer of the client access service to a request of the Outlook add-in.
    ///   OK and Success are one answer under two names.
    /// </summary>
    public enum ClientAccessResult
    {
        Success = 0,
        OK = Success,
        RequestDenied = 1,
        Warning = 2,
        Error = 3
    }

    /// <summary>
    ///   What the add-in may offer the user, as the server's configuration and licence allow.
    /// </summary>
    [DataContract(Namespace = ClientAccessContract.Namespace)]
    public class OutlookPluginConfigurationSettings
    {
        [DataMember] public bool IsLicensed { get; set; }
        [DataMember] public bool IsAddToSpamEnabled { get; set; }
        [DataMember] public bool IsAddSenderToPBLEnabled { get; set; }
        [DataMember] public bool IsAddDomainToPBLEnabled { get; set; }
        [DataMember] public bool IsAddToLegitEnabled { get; set; }
        [DataMember] public bool IsAddSenderToPWLEnabled { get; set; }
        [DataMember] public bool IsAddDomainToPWLEnabled { get; set; }
        [DataMember] public bool IsAddEmailToDiscussionEnabled { get; set; }
        [DataMember] public bool IsMoveToJunkEnabled { get; set; }
        [DataMember] public bool IsMoveToInboxEnabled { get; set; }
        [DataMember] public bool IsAddToGlobalBLEnabled { get; set; }
        [DataMember] public bool IsAddToGlobalWLEnabled { get; set; }
        [DataMember] public bool IsOutlookJunkSettingToME { get; set; }
        [DataMember] public bool IsOutlookContactsToMEPWL { get; set; }
        [DataMember] public bool IsOverrideOutlookJunkEnabled { get; set; }
        [DataMember] public bool IsShowConsoleButton { get; set; }
        [DataMember] public int ContextValue { get; set; }
    }

    /// <summary>
    ///   The server's answer to one request: its result and the text shown to the user.
    /// </summary>
    [DataContract(Namespace = ClientAccessContract.Namespace)]
    public class ClientAccessResponse
    {
        [DataMember] public ClientAccessResult Result { get; set; }
        [DataMember] public string Message { get; set; }
    }

    public static class ClientAccessContract
    {
        public const string Namespace = "http://mec/ClientAccess";

        /// <summary>The message header that carries the context value a successful Ping gave.</summary>
        public const string ContextHeader = "ContextValue";

        /// <summary>The service's address below the web site's _Services/ folder.</summary>
        public const string ServiceFile = "ClientAccessService.svc";
    }

    /// <summary>
    ///   The client access web service of the product's web site (_Services/), called by the Outlook add-in.
    /// </summary>
    [ServiceContract(Namespace = ClientAccessContract.Namespace)]
    public interface IClientAccessService
    {
        [OperationContract]
        string GetVersion();

        /// <summary>Authenticates the user; returns the context value for the next requests, 0 or less when refused.</summary>
        [OperationContract]
        int Ping(string username, string password, string domain, bool windowsAuth);

        [OperationContract]
        OutlookPluginConfigurationSettings GetConfigurationSettings();

        /// <summary>Applies the user's action (spam, not spam, block, allow, mailing list) to the sender or its domain.</summary>
        [OperationContract]
        ClientAccessResponse SubmitAction(string action, bool useEmailDomain, string sender, string subject);

        /// <summary>Hands over one of the user's Outlook lists (junk settings, contacts).</summary>
        [OperationContract]
        ClientAccessResponse SynchList(string list, string[] addresses);

        [OperationContract]
        void CallHome(string clientVersion, string outlookVersion);
    }
}
