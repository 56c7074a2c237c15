/*
 * Session-bound WCF contract in which a client gets a Guid from RegisterClient, passes it to
 * KeepAlive for a bool reply, and unregisters with one-way UnregisterClient.
 */
namespace mideVex.Zalvinor.Transfer.ClientShared.Communication
{
    using System;
    using System.ServiceModel;

    [ServiceContract(SessionMode = SessionMode.Required)]
    public interface IDuplexServer
    {
        [OperationContract(IsOneWay = false)]
        Guid RegisterClient();

        [OperationContract(IsOneWay = true)]
        void UnregisterClient(Guid id);

        [OperationContract(IsOneWay = false)]
        bool KeepAlive(Guid id);
    }
}
