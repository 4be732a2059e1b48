// Stand-in for the gateway's shared library (not part of this project): the master's client to
// the services of one worker process.
using GaltaNorGateway.Domain.Wcf.InvocationData;
using System;
using System.IO;
using System.ServiceModel;

namespace GaltaNorGateway.Domain.Wcf
{
    public class GatewayWorkerSideServicesClient : IDisposable
    {
        private readonly ChannelFactory<IGatewayWorkerSideServices> _channelFactory;
        private readonly Lazy<IGatewayWorkerSideServices> _channel;

        public IGatewayWorkerSideServices WorkerServices { get; }

        public GatewayWorkerSideServicesClient(Settings settings, IBindingFactory bindingFactory, AddressService addressService)
        {
            _channelFactory = new ChannelFactory<IGatewayWorkerSideServices>(bindingFactory.BuildBinding(),
                new EndpointAddress(addressService.BuildWorkerUriAddress(settings.InstanceId)));
            // Mono connects inside CreateChannel, and Start runs before the worker is up, so the
            // proxy is made on the first call.
            _channel = new Lazy<IGatewayWorkerSideServices>(_channelFactory.CreateChannel);
            WorkerServices = new WorkerServicesProxy(this);
        }

        public void Start()
        {
            _channelFactory.Open();
        }

        public void Dispose()
        {
            _channelFactory.Abort();
        }

        private void Call(Action<IGatewayWorkerSideServices> call)
        {
            try
            {
                call(_channel.Value);
            }
            catch (Exception e) when (e is TimeoutException || e is IOException)
            {
                // Mono reports a dead or closed link this way; the named-pipe transport raises a
                // CommunicationException.
                throw new CommunicationException(e.Message, e);
            }
        }

        private class WorkerServicesProxy : IGatewayWorkerSideServices
        {
            private readonly GatewayWorkerSideServicesClient _client;

            public WorkerServicesProxy(GatewayWorkerSideServicesClient client)
            {
                _client = client;
            }

            public void StartWithAutoReconnecting(string clientId) => _client.Call(s => s.StartWithAutoReconnecting(clientId));

            public void StartWithExplicitConnect(string clientId) => _client.Call(s => s.StartWithExplicitConnect(clientId));

            public void Subscribe(SubscribeData data) => _client.Call(s => s.Subscribe(data));

            public void Publish(PublishData data) => _client.Call(s => s.Publish(data));
        }
    }
}
