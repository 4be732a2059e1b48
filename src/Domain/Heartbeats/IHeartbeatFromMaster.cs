/*
 * A disposable heartbeat, started once per connection, that decides which published messages to
 * hide.
 */
using System;

namespace DrabeMex.Domain.Heartbeats
{
    public interface IHeartbeatFromMaster : IDisposable
    {
        void Start();
        bool IsHeartbeatMessage(MsgPublishEventArgs data);
    }
}
