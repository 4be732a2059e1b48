/*
 * Used when no heartbeat is configured: it starts nothing and treats no message as a heartbeat.
 */
namespace DrabeMex.Domain.Heartbeats
{
    class NoFromMasterHeartbeat : IHeartbeatFromMaster
    {
        public void Dispose()
        {
        }

        public bool IsHeartbeatMessage(MsgPublishEventArgs data)
        {
            return false;
        }

        public void Start()
        {
        }
    }
}
