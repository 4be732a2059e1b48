/*
 * Builds the Autofac container for one client and resolves the GatewayClient root from it. The
 * registrations set the lifetimes: the address service and both masters are shared, while each
 * gateway worker gets its own process, host and client through the Owned factories.
 */
using Autofac;
using GaltaNorGateway.Domain.Wcf;
using GaltaNorGateway.Domain.Wcf.InvocationData;
using DrabeMex.Domain;
using DrabeMex.Domain.GatewayInstanceMasters;
using DrabeMex.Domain.GatewayWorker;
using DrabeMex.Domain.Heartbeats;

namespace DrabeMex.Infrastructure
{
    public class ClientRootBuilder
    {
        public GatewayClient Root { get; }

        public ClientRootBuilder(ClientSettings settings)
        {
            var builder = new ContainerBuilder();

            builder.RegisterType<NetNamedPipeBindingFactory>().AsImplementedInterfaces();
            builder.RegisterType<GatewayWorker>().AsImplementedInterfaces();
            builder.RegisterType<GatewayMasterFactory>().AsImplementedInterfaces();

            builder.RegisterType<AddressService>().AsSelf().SingleInstance();

            // Registered per dependency. GatewayWorker's Func<Guid, Owned<T>> factories supply the
            // Guid constructor argument and give each worker its own instances.
            builder.RegisterType<GatewayProcess>().AsSelf();
            builder.RegisterType<GatewayMasterSideServicesHost>().AsSelf();
            builder.RegisterType<GatewayWorkerSideServicesClient>().AsSelf();
            builder.RegisterType<GatewayClient>().AsSelf();
            builder.RegisterType<AutoReconnectableMaster>().AsSelf().SingleInstance();
            builder.RegisterType<ExplicitConnectableMaster>().AsSelf().SingleInstance();

            // A missing address or message selects the heartbeat that does nothing, and an empty
            // address counts as missing here.
            if (string.IsNullOrEmpty(settings.HeartbeatWorkerAddress) || settings.HeartbeatWorkerMessage == null)
            {
                builder.RegisterType<NoFromMasterHeartbeat>().AsImplementedInterfaces();
            }
            else
            {
                builder.RegisterType<TimerBasedFromMasterHeartbeat>().AsImplementedInterfaces();
            }

            // Registered so that constructors can ask for ClientSettings or ConnectionData
            // directly.
            builder.RegisterInstance(settings).AsSelf();
            builder.RegisterInstance(settings.BrokerConnectionData).AsSelf();

            var container = builder.Build();

            Root = container.Resolve<GatewayClient>();
        }
    }
}
