/*
 * Immutable bundle of the values the client is built from: broker connection data, a cancellation
 * token, and the heartbeat address and payload. ClientRootBuilder registers it and its connection
 * data in the container.
 */
using GaltaNorGateway.Domain.Wcf.InvocationData;
using System.Threading;

namespace DrabeMex.Domain
{
    public class ClientSettings
    {
        public ConnectionData BrokerConnectionData { get; }
        public CancellationToken Cancellation { get; }

        public string HeartbeatWorkerAddress { get; }
        public byte[] HeartbeatWorkerMessage { get; }

        public ClientSettings(CancellationToken cancellationToken, ConnectionData brokerConnectionData, string heartbeatWorkerAddress, byte[] heartbeatWorkerMessage)
        {
            Cancellation = cancellationToken;
            BrokerConnectionData = brokerConnectionData;
            HeartbeatWorkerAddress = heartbeatWorkerAddress;
            HeartbeatWorkerMessage = heartbeatWorkerMessage;
        }
    }
}
