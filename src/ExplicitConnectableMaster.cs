/*
 * Master for the explicit-connect mode. StartWithExplicitConnect builds one gateway worker, waits
 * for it to come up, forwards its received messages and tells it to connect. Publish and Subscribe
 * go to that worker's client, so they need StartWithExplicitConnect to run first.
 * Auto-reconnecting is not supported here.
 */
using Autofac.Features.OwnedInstances;
using GaltaNorGateway.Domain.Wcf.InvocationData;
using DrabeMex.Domain;
using DrabeMex.Domain.GatewayWorker;
using System;
using System.Threading;

namespace DrabeMex
{
    public class ExplicitConnectableMaster : IMessagingClient
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Func<Owned<IGatewayWorker>> _gatewayWorkerFactory;

        private Owned<IGatewayWorker> _currentGateway;

        public ExplicitConnectableMaster( ClientSettings settings, Func<Owned<IGatewayWorker>> gatewayWorkerFactory)
        {
            _cancellationToken = settings.Cancellation;
            _gatewayWorkerFactory = gatewayWorkerFactory;
        }

        public event Action<MsgPublishEventArgs> OnMessagingMsgPublishReceived;

        public void Publish(PublishData data)
        {
            _currentGateway.Value.MessegingClient.Publish(data);
        }

        public void Subscribe(SubscribeData data)
        {
            _currentGateway.Value.MessegingClient.Subscribe(data);
        }

        public void StartWithExplicitConnect(string clientId)
        {
            _currentGateway = _gatewayWorkerFactory();
            // Start must come first, because the worker's MessegingClient throws until Start has
            // built it.
            _currentGateway.Value.Start();
            _currentGateway.Value.MessegingClient.OnMessagingMsgPublishReceived
                += obj => OnMessagingMsgPublishReceived?.Invoke(obj);

            _currentGateway.Value.MessegingClient.StartWithExplicitConnect(clientId);
        }

        public void StartWithAutoReconnecting(string clientId)
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
            // Disposing the Owned wrapper ends the worker's lifetime scope, which disposes the
            // worker along with its process and channels.
            _currentGateway?.Dispose();
        }
    }
}
