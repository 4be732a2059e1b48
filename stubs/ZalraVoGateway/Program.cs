// Stand-in for the gateway worker program (not part of this project): ZalraVoGateway.exe <id>.
// Hosts the worker services for the master of that instance id, connects to the message broker
// when started and reports every delivered message; it ends when its broker link closes.
using GaltaNorGateway.Domain.Wcf;
using GaltaNorGateway.Domain.Wcf.InvocationData;
using MessageBroker;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;

namespace ZalraVoGateway
{
    static class Program
    {
        static void Main(string[] args)
        {
            var id = Guid.Parse(args[0]);
            var addressService = new AddressService();
            var binding = new NetNamedPipeBindingFactory().BuildBinding();
            var master = new ChannelFactory<IGatewayMasterSideServices>(binding,
                new EndpointAddress(addressService.BuildUriAddress(id))).CreateChannel();
            var services = new GatewayWorkerSideServices(master);

            var host = new ServiceHost(services, addressService.BuildWorkerUriAddress(id));
            host.AddServiceEndpoint(typeof(IGatewayWorkerSideServices), binding, string.Empty);
            host.Description.Behaviors.Find<ServiceBehaviorAttribute>().InstanceContextMode = InstanceContextMode.Single;
            host.Open();
            master.NotifyWorkerReady();

            services.BrokerLinkClosed.WaitOne();
        }
    }

    class GatewayWorkerSideServices : IGatewayWorkerSideServices
    {
        private readonly IGatewayMasterSideServices _master;
        private readonly HashSet<string> _subscriptions = new HashSet<string>();
        private BrokerLink _broker;

        public ManualResetEvent BrokerLinkClosed { get; } = new ManualResetEvent(false);

        public GatewayWorkerSideServices(IGatewayMasterSideServices master)
        {
            _master = master;
        }

        public void StartWithAutoReconnecting(string clientId) => Connect(clientId);

        public void StartWithExplicitConnect(string clientId) => Connect(clientId);

        public void Subscribe(SubscribeData data)
        {
            if (_subscriptions.Add(data.Address))
                _broker.Send(BrokerLink.Subscribe, data.Address, new byte[0]);
        }

        public void Publish(PublishData data)
        {
            _broker.Send(BrokerLink.Publish, data.Address, data.Message);
        }

        private void Connect(string clientId)
        {
            var connectionData = _master.GetConnectionData();
            var broker = new BrokerLink(connectionData.Host, connectionData.Port, clientId);
            _broker = broker;
            new Thread(() =>
            {
                try
                {
                    while (broker.Receive(out var operation, out var address, out var message))
                        _master.NotifyReceivedMessage(new ReceivedMessageData(address, message));
                }
                finally
                {
                    BrokerLinkClosed.Set();
                }
            }).Start();
        }
    }
}
