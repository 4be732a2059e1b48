/*
 * Runs real clients from GatewayClientFactory against an in-process Broker on a free loopback port
 * and checks delivery, heartbeat filtering, reconnection and shutdown. Worker processes are found
 * by command line through pgrep and signalled through kill, both run by Run. Each handler turns
 * received messages into "<address>: <text>" strings in a BlockingCollection, which Take reads
 * with a 20 s wait per message. Built clients are kept in _clients. After each test they are
 * disposed, the broker is stopped, and the test waits for every worker to exit.
 */
using DrabeMex.ApplicationServices;
using DrabeMex.Domain;
using GaltaNorGateway.Domain.Wcf.InvocationData;
using MessageBroker;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace DrabeMex.Tests
{
    /// <summary>
    /// Runs the real worker program against a broker on a free loopback port; the tests of one
    /// class never run at once, so the worker processes seen are this test's.
    /// </summary>
    public class EndToEndTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the listener pick a free port, which Build reads through _broker.Port once
        /// the constructor has started the broker.
        /// </summary>
        private readonly Broker _broker = new Broker(0);
        private readonly List<IMessagingClient> _clients = new List<IMessagingClient>();

        public EndToEndTests()
        {
            _broker.Start();
        }

        public void Dispose()
        {
            _clients.ForEach(client => client.Dispose());
            _broker.Dispose();
            // A worker still running 20 s after its client was disposed fails the test that left
            // it.
            Assert.True(Eventually(() => Workers().Length == 0), "a worker process is left");
        }

        [Fact]
        public void Explicit_connect_delivers_the_messages_of_the_subscribed_addresses_only()
        {
            var client = Build();
            var received = Received(client);
            client.StartWithExplicitConnect("explicit");

            PublishAndReceiveOnTwoAddresses(client, received);
        }

        [Fact]
        public void Auto_connect_delivers_the_messages_of_the_subscribed_addresses_only()
        {
            var client = Build();
            var received = Received(client);
            client.StartWithAutoReconnecting("auto");

            PublishAndReceiveOnTwoAddresses(client, received);
        }

        [Fact]
        public void What_one_client_publishes_the_other_receives()
        {
            var publisher = Build();
            var subscriber = Build();
            var received = Received(subscriber);
            publisher.StartWithExplicitConnect("publisher");
            subscriber.StartWithAutoReconnecting("subscriber");
            // The broker delivers only to links already subscribed when a publish arrives, so the
            // subscription comes before the publish.
            Subscribe(subscriber, "news");

            Publish(publisher, "news", "hello");

            Assert.Equal(new[] { "news: hello" }, Take(received, 1));
        }

        [Fact]
        public void Auto_mode_reconnects_when_its_worker_is_killed_and_replays_each_subscription_once()
        {
            var client = Build();
            var received = Received(client);
            client.StartWithAutoReconnecting("reconnecting");
            Subscribe(client, "a");
            Subscribe(client, "b");
            // Single also checks that this one client runs exactly one worker; SIGKILL ends that
            // worker at once.
            var killed = Workers().Single();
            Signal("KILL", killed);

            Publish(client, "a", "1");
            Publish(client, "b", "2");
            Publish(client, "a", "3");

            // All three arrive, in order, only if the replacement worker has subscribed to a and b
            // again before these publishes reach the broker.
            Assert.Equal(new[] { "a: 1", "b: 2", "a: 3" }, Take(received, 3));
            Assert.NotEqual(killed, Workers().Single());
        }

        [Fact]
        public void Heartbeats_never_reach_the_handler_and_a_worker_silent_for_15_s_is_restarted()
        {
            var observer = Build();
            var heartbeats = Received(observer);
            observer.StartWithExplicitConnect("observer");
            Subscribe(observer, "heartbeat");
            var observerWorker = Workers().Single();
            var client = Build("heartbeat", Encoding.UTF8.GetBytes("beat"));
            var received = Received(client);
            client.StartWithAutoReconnecting("beating");
            Subscribe(client, "a");
            // The observer's two heartbeats show that the client's heartbeats pass through the
            // broker. The first Take from the client below, expecting a: 1, shows that its own
            // handler saw none of them.
            Assert.Equal(new[] { "heartbeat: beat", "heartbeat: beat" }, Take(heartbeats, 2));

            // A stopped worker keeps its links open but echoes nothing.
            var silent = Workers().Single(worker => worker != observerWorker);
            // Unlike KILL, STOP raises no error on the worker's links, so this publish can
            // complete only on a replacement worker. Take's 20 s wait exceeds the 15 s of silence
            // named in the test.
            Signal("STOP", silent);
            Publish(client, "a", "1");

            Assert.Equal(new[] { "a: 1" }, Take(received, 1));
            // pgrep still lists stopped processes, so its absence means the restart ended the
            // frozen worker.
            Assert.DoesNotContain(silent, Workers());
        }

        [Fact]
        public void With_an_empty_heartbeat_address_nothing_is_filtered()
        {
            // With an empty heartbeat address, a message on the empty address whose text equals
            // the heartbeat message still reaches the handler.
            var client = Build("", Encoding.UTF8.GetBytes("beat"));
            var received = Received(client);
            client.StartWithAutoReconnecting("not beating");
            Subscribe(client, "");

            Publish(client, "", "beat");

            Assert.Equal(new[] { ": beat" }, Take(received, 1));
        }

        [Fact]
        public void Stop_ends_the_auto_loop_and_its_worker()
        {
            // Stop belongs to GatewayClient, not IMessagingClient, hence the cast.
            var client = (GatewayClient)Build();
            client.StartWithAutoReconnecting("stopping");
            Subscribe(client, "a");

            client.Stop();

            AssertWorkersEndForGood();
        }

        [Fact]
        public void Dispose_in_both_modes_and_the_settings_token_end_the_workers()
        {
            var explicitClient = Build();
            explicitClient.StartWithExplicitConnect("explicit");
            var autoClient = Build();
            autoClient.StartWithAutoReconnecting("auto");
            Subscribe(autoClient, "a");
            var cancellation = new CancellationTokenSource();
            var cancelledClient = Build(cancellation: cancellation.Token);
            cancelledClient.StartWithAutoReconnecting("cancelled");
            Subscribe(cancelledClient, "a");
            // Each started client runs its own worker process, so three are expected before any is
            // ended.
            Assert.Equal(3, Workers().Length);

            explicitClient.Dispose();
            autoClient.Dispose();
            // The third client is neither disposed nor stopped before the check, so the cancelled
            // token must end its worker; its Dispose comes later, in the class's Dispose.
            cancellation.Cancel();

            AssertWorkersEndForGood();
        }

        /// <summary>
        /// Passes only if no worker is left within 20 s and none has appeared again after a further
        /// 2 s.
        /// </summary>
        private static void AssertWorkersEndForGood()
        {
            Assert.True(Eventually(() => Workers().Length == 0), "a worker process is left");
            // An auto loop still running would have started a new worker by now.
            Thread.Sleep(2000);
            Assert.Empty(Workers());
        }

        private static void PublishAndReceiveOnTwoAddresses(IMessagingClient client, BlockingCollection<string> received)
        {
            Subscribe(client, "a");
            Subscribe(client, "b");

            // Published first, so that it would arrive before the others if it arrived at all.
            Publish(client, "unsubscribed", "0");
            Publish(client, "a", "1");
            Publish(client, "b", "2");

            Assert.Equal(new[] { "a: 1", "b: 2" }, Take(received, 2));
        }

        /// <summary>
        /// Each client is recorded so the class's Dispose ends it; null heartbeat values are the
        /// default.
        /// </summary>
        private IMessagingClient Build(string heartbeatAddress = null, byte[] heartbeatMessage = null,
            CancellationToken cancellation = default(CancellationToken))
        {
            var client = new GatewayClientFactory().Build(new ClientSettings(cancellation,
                new ConnectionData("localhost", _broker.Port), heartbeatAddress, heartbeatMessage));
            _clients.Add(client);
            return client;
        }

        private static BlockingCollection<string> Received(IMessagingClient client)
        {
            var received = new BlockingCollection<string>();
            // The event may be raised on another thread; BlockingCollection lets that thread add
            // while the test thread waits in Take.
            client.OnMessagingMsgPublishReceived += e => received.Add(e.Address + ": " + Encoding.UTF8.GetString(e.Message));
            return received;
        }

        private static void Subscribe(IMessagingClient client, string address)
            => client.Subscribe(new SubscribeData(address, TimeSpan.MaxValue));

        private static void Publish(IMessagingClient client, string address, string text)
            => client.Publish(new PublishData(address, Encoding.UTF8.GetBytes(text), TimeSpan.MaxValue));

        private static List<string> Take(BlockingCollection<string> received, int count)
        {
            var taken = new List<string>();
            // Stops early once 20 s pass without a new message, so a missing message shows as a
            // shorter list in the assertion instead of a hang. For example, count 2 with one
            // arrival returns one item after a further 20 s.
            while (taken.Count < count && received.TryTake(out var message, TimeSpan.FromSeconds(20)))
                taken.Add(message);
            return taken;
        }

        /// <summary>
        /// The ids of the running worker processes; under Mono their process name is the
        /// runtime's, so they are found by their command line.
        /// </summary>
        private static int[] Workers()
            => Run("pgrep", "-f ZalraVoGateway.exe").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();

        /// <summary>
        /// Sends the named signal with kill: STOP freezes the process until it is continued, and
        /// KILL ends it.
        /// </summary>
        private static void Signal(string signal, int process) => Run("kill", $"-{signal} {process}");

        private static string Run(string fileName, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true, UseShellExecute = false }))
            {
                // All output is read before WaitForExit, so a full output pipe cannot keep the
                // child from exiting.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private static bool Eventually(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            // Polls every 100 ms for up to 20 s, then tests the condition once more, so a change
            // in the last interval still counts.
            while (!condition() && stopwatch.Elapsed < TimeSpan.FromSeconds(20))
                Thread.Sleep(100);
            return condition();
        }
    }
}
