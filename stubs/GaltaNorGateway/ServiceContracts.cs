// Stand-in for the gateway's shared library (not part of this project): the services that the
// master and the worker process host for each other.
using GaltaNorGateway.Domain.Wcf.InvocationData;
using System.ServiceModel;

namespace GaltaNorGateway.Domain.Wcf
{
    /// <summary>
    /// Hosted by the master, called by the worker.
    /// </summary>
    [ServiceContract]
    public interface IGatewayMasterSideServices
    {
        [OperationContract]
        ConnectionData GetConnectionData();

        [OperationContract]
        void NotifyReceivedMessage(ReceivedMessageData data);

        [OperationContract]
        void NotifyWorkerReady();
    }

    /// <summary>
    /// Hosted by the worker, called by the master.
    /// </summary>
    [ServiceContract]
    public interface IGatewayWorkerSideServices
    {
        [OperationContract]
        void StartWithAutoReconnecting(string clientId);

        [OperationContract]
        void StartWithExplicitConnect(string clientId);

        [OperationContract]
        void Subscribe(SubscribeData data);

        [OperationContract]
        void Publish(PublishData data);
    }
}
