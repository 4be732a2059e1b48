/*
 * Checks AutoReconnectableMaster against fake connections that record each call as "<connection
 * number> <call>" and that can be made to throw or block on a chosen call through Failure. Each
 * test gets a master already started in auto-reconnecting mode, so every expected list opens with
 * "1 start". The master is disposed after each test.
 */
using Autofac.Features.OwnedInstances;
using DrabeMex.Domain;
using DrabeMex.Domain.GatewayInstanceMasters;
using DrabeMex.Domain.Heartbeats;
using GaltaNorGateway.Domain.Wcf.InvocationData;
using System;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DrabeMex.Tests
{
    public class AutoReconnectableMasterTests : IDisposable
    {
        private readonly FakeConnections _connections = new FakeConnections();
        private readonly AutoReconnectableMaster _master;

        public AutoReconnectableMasterTests()
        {
            var heartbeat = new NoFromMasterHeartbeat();
            // No broker data or heartbeat values are given because connections come from
            // _connections.Next, which the master calls for each new connection; the recorded
            // calls number them from 1. One heartbeat object is both the value and the disposable
            // of every Owned.
            _master = new AutoReconnectableMaster(new ClientSettings(CancellationToken.None, null, null, null),
                _connections.Next, () => new Owned<IHeartbeatFromMaster>(heartbeat, heartbeat));
            _master.StartWithAutoReconnecting("client");
        }

        public void Dispose()
        {
            _master.Dispose();
        }

        [Fact]
        public void A_restart_opens_a_new_connection_that_replays_each_subscribed_address_once()
        {
            Subscribe("a");
            Subscribe("b");
            // Connection 1 receives the duplicate subscribe, but the replay on connection 2 sends
            // a and b once each, in the order they were first subscribed.
            Subscribe("a");

            _master.Restart();
            Publish("x");

            Assert.Equal(new[] { "1 start", "1 subscribe a", "1 subscribe b", "1 subscribe a",
                "2 start", "2 subscribe a", "2 subscribe b", "2 publish x" }, _connections.Calls);
        }

        [Fact]
        public void A_job_failed_by_a_communication_error_is_retried_on_the_next_connection_while_its_caller_waits()
        {
            // Only the first publish x fails. Publish returns after the master has started
            // connection 2 and run the same publish there.
            _connections.Failure = (connection, call) => connection == 1 && call == "publish x" ? new CommunicationException() : null;

            Publish("x");

            Assert.Equal(new[] { "1 start", "1 publish x", "2 start", "2 publish x" }, _connections.Calls);
        }

        [Fact]
        public void Any_other_error_reaches_the_caller_and_the_connection_stays()
        {
            _connections.Failure = (connection, call) => call == "publish x" ? new InvalidOperationException(call) : null;

            Assert.Equal("publish x", Assert.Throws<InvalidOperationException>(() => Publish("x")).Message);
            // Publish y still reaches connection 1, so the earlier error did not replace the
            // connection.
            Publish("y");

            Assert.Equal(new[] { "1 start", "1 publish x", "1 publish y" }, _connections.Calls);
        }

        [Fact]
        public async Task A_job_that_a_restart_abandoned_but_that_then_finished_is_not_run_again()
        {
            var publishing = new ManualResetEventSlim();
            var reconnected = new ManualResetEventSlim();
            // Publish x on connection 1 blocks until connection 2 has been started, so the Restart
            // below happens while it is still running. It then succeeds, and connection 2 must not
            // run it again.
            _connections.Failure = (connection, call) =>
            {
                if (connection == 2 && call == "start")
                    reconnected.Set();
                if (connection == 1 && call == "publish x")
                {
                    publishing.Set();
                    reconnected.Wait();
                }
                return null;
            };

            var publish = Task.Run(() => Publish("x"));
            publishing.Wait();
            _master.Restart();
            await publish;
            Publish("y");

            Assert.Equal(new[] { "1 start", "1 publish x", "2 start", "2 publish y" }, _connections.Calls);
        }

        private void Subscribe(string address) => _master.Subscribe(new SubscribeData(address, TimeSpan.MaxValue));

        private void Publish(string address) => _master.Publish(new PublishData(address, new byte[0], TimeSpan.MaxValue));
    }
}
