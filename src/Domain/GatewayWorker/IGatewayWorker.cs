/*
 * A disposable worker; AutoReconnectableMaster starts one per connection and uses its
 * MessegingClient.
 */
using System;

namespace DrabeMex.Domain.GatewayWorker
{
    public interface IGatewayWorker : IDisposable
    {
        void Start();
        IMessagingClient MessegingClient { get; }
    }
}
