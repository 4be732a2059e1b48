/*
 * Public entry point that picks a master by start mode and then passes every call to it. Messages
 * received by whichever master was started are re-raised as this client's own event.
 */
using GaltaNorGateway.Domain.Wcf.InvocationData;
using DrabeMex.Domain;
using DrabeMex.Domain.GatewayInstanceMasters;
using System;

namespace DrabeMex
{
    public class GatewayClient : IMessagingClient
    {
        /// <summary>
        /// Null until one of the start methods runs, so Publish and Subscribe need a started
        /// master.
        /// </summary>
        private IMessagingClient _gatewayInstanceMaster;
        private readonly IGatewayMasterFactory _gatewayInstanceFactory;

        public event Action<MsgPublishEventArgs> OnMessagingMsgPublishReceived;

        public GatewayClient(IGatewayMasterFactory gatewayInstanceFactory)
        {
            _gatewayInstanceFactory = gatewayInstanceFactory;
        }

        public void StartWithAutoReconnecting(string clientId)
        {
            // The master comes from the factory, which returns the container's single instance for
            // this mode.
            StartGatewayInstanceMaster(_gatewayInstanceFactory.BuildAutoReconnectableMaster(),
                c => c.StartWithAutoReconnecting(clientId));
        }

        public void StartWithExplicitConnect(string clientId)
        {
            StartGatewayInstanceMaster(_gatewayInstanceFactory.BuildExplictConnectableMaster(),
                c => c.StartWithExplicitConnect(clientId));
        }

        public void Stop()
        {
            // Disposing the running master ends its loop and its worker process.
            _gatewayInstanceMaster?.Dispose();
        }

        public void Publish(PublishData data)
        {
            _gatewayInstanceMaster.Publish(data);
        }

        public void Subscribe(SubscribeData data)
        {
            _gatewayInstanceMaster.Subscribe(data);
        }

        public void Dispose()
        {
            _gatewayInstanceMaster?.Dispose();
        }

        /// <summary>
        /// The event handler is attached before start runs, so messages that arrive while the
        /// master starts up are not lost.
        /// </summary>
        private void StartGatewayInstanceMaster(IMessagingClient gatewayMaster, Action<IMessagingClient> start)
        {
            _gatewayInstanceMaster = gatewayMaster;
            _gatewayInstanceMaster.OnMessagingMsgPublishReceived += obj
                => OnMessagingMsgPublishReceived?.Invoke(obj);
            start(_gatewayInstanceMaster);
        }
    }
}
