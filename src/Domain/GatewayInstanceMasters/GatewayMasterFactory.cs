/*
 * Hands out the two kinds of master through injected delegates, so GatewayClient can pick one at
 * start time without knowing how they are built. ClientRootBuilder registers both masters as
 * single instances, so each delegate returns the same object on every call.
 */
using DrabeMex.Domain.GatewayWorker;
using System;

namespace DrabeMex.Domain.GatewayInstanceMasters
{
    public class GatewayMasterFactory : IGatewayMasterFactory
    {
        private readonly Func<AutoReconnectableMaster> _autoReconnectableMasterFactory;
        private readonly Func<ExplicitConnectableMaster> _explictiConnectableMasterFactory;

        public GatewayMasterFactory(
            Func<AutoReconnectableMaster> autoReconnectableMasterFactory,
            Func<ExplicitConnectableMaster> explicitConnectableMasterFactory)
        {
            _autoReconnectableMasterFactory = autoReconnectableMasterFactory;
            _explictiConnectableMasterFactory = explicitConnectableMasterFactory;
        }

        public IMessagingClient BuildExplictConnectableMaster()
            => _explictiConnectableMasterFactory();

        public IMessagingClient BuildAutoReconnectableMaster()
            => _autoReconnectableMasterFactory();
    }
}
