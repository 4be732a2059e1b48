using System;

namespace DrabeMex.Domain.GatewayWorker
{
    /// <summary>
    /// Raises the messages that the worker reports; disposing it stops the reports.
    /// </summary>
    public interface IMessageReceiver : IDisposable
    {
        event Action<MsgPublishEventArgs> OnMessagingMsgPublishReceived;
    }
}
