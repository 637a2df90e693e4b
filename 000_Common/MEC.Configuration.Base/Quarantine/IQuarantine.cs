using System.ServiceModel;

namespace MEC.Configuration.Base
{
    /// <summary>
    /// The quarantine host's WCF service (net.tcp, path /Quarantine): the other servers send it the items they quarantine.
    /// </summary>
    [ServiceContract]
    public interface IQuarantine
    {
        [OperationContract]
        void Add(QuarantineItem item);

        [OperationContract]
        string GetNotificationRecipient();

        [OperationContract]
        void TestConnection();

        [OperationContract]
        void ForceQuarantineHostRegistration();

        [OperationContract]
        void ForceQuarantineHostLeave();
    }
}
