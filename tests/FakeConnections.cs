/*
 * Supplies fake gateway workers whose messaging calls are logged to one shared queue and can be
 * made to throw on demand. Next numbers each connection with a counter and wraps it in Owned, with
 * the connection as both value and disposable. Each connection is also its own messaging client.
 * The start, subscribe and publish calls all go through Record, which logs a call before asking
 * Failure about it, so a call that throws still shows up in Calls.
 */
using Autofac.Features.OwnedInstances;
using DrabeMex.Domain;
using DrabeMex.Domain.GatewayWorker;
using GaltaNorGateway.Domain.Wcf.InvocationData;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace DrabeMex.Tests
{
    /// <summary>
    /// Hands out fake gateway connections, numbered from 1, that record each call as
    /// "number call" and throw what Failure returns for it.
    /// </summary>
    class FakeConnections
    {
        private int _count;

        public ConcurrentQueue<string> Calls { get; } = new ConcurrentQueue<string>();
        /// <summary>
        /// The default returns null for every call, so nothing throws until a test assigns its own
        /// rule.
        /// </summary>
        public Func<int, string, Exception> Failure { get; set; } = (connection, call) => null;

        public Owned<IGatewayWorker> Next()
        {
            // Interlocked.Increment makes the first connection 1, the next 2, and so on, with no
            // repeats even if several threads call Next.
            var connection = new FakeConnection(this, Interlocked.Increment(ref _count));
            return new Owned<IGatewayWorker>(connection, connection);
        }

        private class FakeConnection : IGatewayWorker, IMessagingClient
        {
            private readonly FakeConnections _connections;
            private readonly int _number;

            public FakeConnection(FakeConnections connections, int number)
            {
                _connections = connections;
                _number = number;
            }

            /// <summary>
            /// The accessors are empty, so handlers are dropped and the event never fires.
            /// </summary>
            public event Action<MsgPublishEventArgs> OnMessagingMsgPublishReceived { add { } remove { } }

            public IMessagingClient MessegingClient => this;

            /// <summary>
            /// Plain Start records nothing, unlike the two named start calls below.
            /// </summary>
            public void Start()
            {
            }

            public void StartWithAutoReconnecting(string clientId) => Record("start");

            public void StartWithExplicitConnect(string clientId) => Record("start");

            public void Subscribe(SubscribeData data) => Record("subscribe " + data.Address);

            public void Publish(PublishData data) => Record("publish " + data.Address);

            public void Dispose()
            {
            }

            private void Record(string call)
            {
                _connections.Calls.Enqueue(_number + " " + call);
                // Failure gets the call text without the number, e.g. "publish broken" for a
                // publish to address "broken".
                var failure = _connections.Failure(_number, call);
                if (failure != null)
                    throw failure;
            }
        }
    }
}
