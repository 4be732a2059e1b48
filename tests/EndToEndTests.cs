using DrabeMex.ApplicationServices;
using DrabeMex.Domain;
using GaltaNorGateway.Domain.Wcf.InvocationData;
using MessageBroker;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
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
            Subscribe(subscriber, "news");

            Publish(publisher, "news", "hello");

            Assert.Equal(new[] { "news: hello" }, Take(received, 1));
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
            while (taken.Count < count && received.TryTake(out var message, TimeSpan.FromSeconds(20)))
                taken.Add(message);
            return taken;
        }

        private static Process[] Workers() => Process.GetProcessesByName("ZalraVoGateway");

        private static bool Eventually(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition() && stopwatch.Elapsed < TimeSpan.FromSeconds(20))
                Thread.Sleep(100);
            return condition();
        }
    }
}
