using GaltaNorGateway.Domain.Wcf.InvocationData;
using System;

namespace DrabeMex.Domain
{
    /// <summary>
    /// Publishes and subscribes through one connection mode, and raises every received message.
    /// </summary>
    public interface IMessagingClient : IDisposable
    {
        event Action<MsgPublishEventArgs> OnMessagingMsgPublishReceived;

        void StartWithAutoReconnecting(string clientId);
        void StartWithExplicitConnect(string clientId);
        void Publish(PublishData data);
        void Subscribe(SubscribeData data);
    }
}
