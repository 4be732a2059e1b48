/*
 * Detects a dead link by sending itself heartbeats through the auto-reconnecting master. After
 * Start subscribes to the heartbeat address, a send timer publishes the heartbeat message. A kill
 * timer asks the master to restart after 15 seconds, and each matching message seen by
 * IsHeartbeatMessage pushes it back to 15 seconds. For example, sends at roughly 0, 3 and 6
 * seconds keep the kill timer from firing as long as each one comes back within 15 seconds of the
 * last.
 */
using DrabeMex.Domain.GatewayInstanceMasters;
using DrabeMex.Domain.Heartbeats;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using GaltaNorGateway.Domain.Wcf.InvocationData;

namespace DrabeMex.Domain
{
    public class TimerBasedFromMasterHeartbeat : IHeartbeatFromMaster
    {
        /// <summary>
        /// Text of the creation time, used only to tell instances apart in trace output.
        /// </summary>
        private readonly string _id = DateTime.UtcNow.ToString();
        private readonly string _heartbeatAddress;
        private readonly byte[] _heartbeatMessage;
        private Timer _sendTimer;
        private Timer _killTimer;
        private readonly AutoReconnectableMaster _master;

        public TimerBasedFromMasterHeartbeat(ClientSettings clientSettings, AutoReconnectableMaster master)
        {
            Trace.TraceInformation($"[{_id}]: created");

            _master = master;
            _heartbeatAddress = clientSettings.HeartbeatWorkerAddress;
            _heartbeatMessage = clientSettings.HeartbeatWorkerMessage;

            if (_heartbeatAddress == null)
            {
                throw new ArgumentNullException($"[{_id}]:heartbeatWorkerAddress");
            }
            if (_heartbeatMessage == null)
            {
                throw new ArgumentNullException($"[{_id}]::heartbeatWorkerMessage");
            }

            // Created stopped, and Start arms it. While Restart runs, the timer is paused so it
            // cannot fire again. The finally block re-arms it for 15 seconds even when Restart
            // throws.
            _killTimer = new Timer(_ =>
            {
                _killTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                try
                {
                    Trace.TraceInformation($"[{_id}]:heartbeat -  Requesting restart");
                    master.Restart();
                }
                finally
                {
                    _killTimer?.Change(15000, 15000);
                }
            });

            _sendTimer = new Timer(_ =>
            {
                try
                {
                    Trace.TraceInformation($"[{_id}]:heartbeat - sending publish");

                    master.Publish(new PublishData(_heartbeatAddress, _heartbeatMessage, TimeSpan.MaxValue));

                    Trace.TraceInformation($"[{_id}]:heartbeat - sent");
                }
                finally
                {
                    // Each send re-arms a one-shot 3 seconds after it finishes, which replaces the
                    // 1 second period set in Start.
                    _sendTimer?.Change(3000, Timeout.Infinite);
                }
            });
        }

        public void Start()
        {
            // Subscribing happens on a separate thread, so Start returns without waiting for the
            // master.
            new Thread(() =>
            {
                _master.Subscribe(new SubscribeData(_heartbeatAddress, TimeSpan.MaxValue));
                // Starts sending immediately; the first callback then switches the timer to 3
                // second one-shots. The timers are null once disposed during the Subscribe.
                _sendTimer?.Change(0, 1000);
                _killTimer?.Change(15000, 15000);
            }).Start();
        }

        public bool IsHeartbeatMessage(MsgPublishEventArgs data)
        {
            var result = new Func<bool>(() =>
              {
                  // Both the address and the exact bytes must match before the kill timer is
                  // pushed back.
                  if (!_heartbeatAddress.Equals(data.Address))
                  {
                      return false;
                  }
                  if (!_heartbeatMessage.SequenceEqual(data.Message))
                  {
                      return false;
                  }

                  Trace.TraceInformation($"[{_id}]:heartbeat - Restart postponed");
                  _killTimer?.Change(15000, 15000);
                  return true;
              })();
            Trace.TraceInformation($"[{_id}]:heartbeat -  IsHeartbeatMessage: {result}");
            return result;
        }

        public void Dispose()
        {
            Trace.TraceInformation($"[{_id}]:disposed");
            // Exchange lets each timer be disposed once even if Dispose is called again, and it
            // leaves null behind for the callbacks' null checks.
            Interlocked.Exchange(ref _sendTimer, null)?.Dispose();
            Interlocked.Exchange(ref _killTimer, null)?.Dispose();
        }
    }
}
