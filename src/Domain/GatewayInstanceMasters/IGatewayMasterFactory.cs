/*
 * Declares two parameterless methods that each return an IMessagingClient.
 */
namespace DrabeMex.Domain.GatewayInstanceMasters
{
    public interface IGatewayMasterFactory
    {
        IMessagingClient BuildExplictConnectableMaster();
        IMessagingClient BuildAutoReconnectableMaster();
    }
}
