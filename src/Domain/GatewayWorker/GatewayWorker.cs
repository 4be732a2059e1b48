/*
 * Runs one worker process and the two WCF channels to it, all keyed by a single Guid so that the
 * host address, the process argument and the client settings match. Start opens the master-side
 * host, launches the process, starts the worker-side client and waits for the worker's ready
 * signal. Only then does it expose a RemoteMessegingClient. Disposal goes through the Owned
 * wrappers, so each component is released with its own lifetime scope.
 */
using Autofac.Features.OwnedInstances;
using GaltaNorGateway.Domain;
using GaltaNorGateway.Domain.Wcf;
using GaltaNorGateway.Domain.Wcf.InvocationData;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace DrabeMex.Domain.GatewayWorker
{
    public class GatewayWorker : IGatewayWorker
    {
        private readonly Owned<GatewayMasterSideServicesHost> _masterSideServicesHost;
        private readonly Owned<GatewayProcess> _gatewayProcess;
        private readonly Owned<GatewayWorkerSideServicesClient> _gatewayWorkerSideServicesClient;

        /// <summary>
        /// Until Start finishes, reading MessegingClient throws InvalidOperationException. Start
        /// then swaps in a delegate that returns the built client.
        /// </summary>
        private Func<IMessagingClient> _getRemoteMessegingClient = () => { throw new InvalidOperationException(); };

        public GatewayWorker(
            Func<Guid, Owned<GatewayMasterSideServicesHost>> masterSideServicesHostFactory,
            Func<Guid, Owned<GatewayProcess>> gatewayProcessFactory,
            Func<Settings, Owned<GatewayWorkerSideServicesClient>> gatewayWorkerSideServicesClientFactory)
        {
            // A new Guid for each worker, and the same value goes to all three factories.
            var id = Guid.NewGuid();

            _masterSideServicesHost = masterSideServicesHostFactory(id);
            _gatewayProcess = gatewayProcessFactory(id);
            _gatewayWorkerSideServicesClient =
                gatewayWorkerSideServicesClientFactory(
                    new Settings(id));
        }

        public IMessagingClient MessegingClient =>
           _getRemoteMessegingClient();

        public void Start()
        {
            var tcs = new TaskCompletionSource<bool>();

            // Handler is attached before the process starts, so a worker that is ready at once is
            // not missed.
            _masterSideServicesHost.Value.OnWorkerReady += () =>
            {
                tcs.SetResult(true);
            };

            // The host must be open before the process starts, because the ready notification
            // arrives through it.
            _masterSideServicesHost.Value.Start();
            _gatewayProcess.Value.Start();

            _gatewayWorkerSideServicesClient.Value.Start();

            // Waits at most five minutes for the ready signal, and Start continues whether or not
            // it arrived.
            tcs.Task.Wait(new TimeSpan(0, 5, 0));

            // Outgoing calls go through the worker-side proxy, and received messages come in
            // through the master-side host.
            var remoteMessegingClient =
                new RemoteMessegingClient(_gatewayWorkerSideServicesClient.Value.WorkerServices,
                    _masterSideServicesHost.Value);

            _getRemoteMessegingClient = () => remoteMessegingClient;
        }

        /// <summary>
        /// Releases in the reverse order of Start: client, process, then host.
        /// </summary>
        public void Dispose()
        {
            _gatewayWorkerSideServicesClient.Dispose();
            _gatewayProcess.Dispose();
            _masterSideServicesHost.Dispose();
        }
    }

    /// <summary>
    /// Adapts the two WCF channels to IMessagingClient. Commands are forwarded to the worker's
    /// service proxy, and messages the host receives are re-raised as this client's event. Dispose
    /// releases nothing, because GatewayWorker owns both channels.
    /// </summary>
    class RemoteMessegingClient : IMessagingClient
    {
        private readonly IGatewayWorkerSideServices _gatewayWorkerSideServices;
        private readonly IMessageReceiver _messageReceiver;


        public RemoteMessegingClient(IGatewayWorkerSideServices gatewayWorkerSideServices, IMessageReceiver messageReceiver)
        {
            _gatewayWorkerSideServices = gatewayWorkerSideServices;
            _messageReceiver = messageReceiver;

            _messageReceiver.OnMessagingMsgPublishReceived += obj
                => OnMessagingMsgPublishReceived?.Invoke(obj);
        }

        public event Action<MsgPublishEventArgs> OnMessagingMsgPublishReceived;
        
        public void StartWithAutoReconnecting(string clientId)
        {
            _gatewayWorkerSideServices.StartWithAutoReconnecting(clientId);
        }

        public void StartWithExplicitConnect(string clientId)
        {
            _gatewayWorkerSideServices.StartWithExplicitConnect(clientId);
        }

        public void Subscribe(SubscribeData data)
        {
            _gatewayWorkerSideServices.Subscribe(data);
        }

        public void Publish(PublishData data)
        {
            Trace.TraceInformation("RemoteMessegingClient - publishing");
            _gatewayWorkerSideServices.Publish(data);
            Trace.TraceInformation("RemoteMessegingClient - publishing done");
        }

        public void Dispose()
        {
        }
    }
}
