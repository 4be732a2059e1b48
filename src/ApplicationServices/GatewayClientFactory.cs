/*
 * Builds a messaging client by passing the settings to a ClientRootBuilder and returning its Root.
 */
using DrabeMex.Domain;
using DrabeMex.Infrastructure;

namespace DrabeMex.ApplicationServices
{
    public class GatewayClientFactory
    {
        public IMessagingClient Build(ClientSettings settings)
        {
            return new ClientRootBuilder(settings).Root;
        }
    }
}
