/*
 * Hosts the WCF endpoint that the worker process calls back into, at an address built from the
 * worker's Guid. The worker asks it for the broker connection data, reports messages it received
 * and signals once it is ready. The private service raises those as events, and the host re-raises
 * them as its own. Start must run before the worker process can reach it.
 */
using GaltaNorGateway.Domain.Wcf;
using GaltaNorGateway.Domain.Wcf.InvocationData;
using System;
using System.ServiceModel;

namespace DrabeMex.Domain.GatewayWorker
{
    public class GatewayMasterSideServicesHost : IMessageReceiver
    {
        private readonly ServiceHost _serviceHost;

        public event Action<MsgPublishEventArgs> OnMessagingMsgPublishReceived;
        public event Action OnWorkerReady;

        public GatewayMasterSideServicesHost(Guid id,
            IBindingFactory bindingFactory,
            AddressService addressService,
            ConnectionData connectionData)
        {
            var binding = bindingFactory.BuildBinding();

            // One service object serves every call, so the event handlers attached here stay wired
            // for the life of the host.
            var service = new GatewayMasterSideServices(connectionData);

            service.OnMessagingMsgPublishReceived += obj
                =>OnMessagingMsgPublishReceived?.Invoke(obj);

            service.OnWorkerReady += () =>
                OnWorkerReady?.Invoke();


            _serviceHost = new ServiceHost(service, addressService.BuildUriAddress(id));
            _serviceHost.AddServiceEndpoint(typeof(IGatewayMasterSideServices), binding, string.Empty);
            // Passing a ready-made service object to ServiceHost needs single instance mode, and
            // Open fails otherwise.
            _serviceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>().InstanceContextMode = InstanceContextMode.Single;
        }

        public void Start()
        {
            _serviceHost.Open();
        }

        public void Dispose()
        {
            if (_serviceHost == null)
            {
                return;
            }
            // A faulted host cannot be closed gracefully, so it is aborted instead.
            if (_serviceHost.State == CommunicationState.Faulted)
            {
                _serviceHost.Abort();
            }
            else
            {
                _serviceHost.Close();
            }
        }

        private class GatewayMasterSideServices : IGatewayMasterSideServices
        {
            private readonly ConnectionData _connectionData;

            public event Action<MsgPublishEventArgs> OnMessagingMsgPublishReceived;
            public event Action OnWorkerReady;

            public GatewayMasterSideServices(ConnectionData connectionData)
            {
                _connectionData = connectionData;
            }

            public ConnectionData GetConnectionData()
            {
                return _connectionData;
            }

            public void NotifyReceivedMessage(ReceivedMessageData data)
            {
                // Turns the WCF call data into the event argument shape the rest of the client
                // uses.
                OnMessagingMsgPublishReceived?.Invoke(new MsgPublishEventArgs(data.Address, data.Message));
            }

            public void NotifyWorkerReady()
            {
                OnWorkerReady?.Invoke();
            }
        }
    }
}
