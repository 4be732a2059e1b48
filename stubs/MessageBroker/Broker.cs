// Stand-in for the message broker (not part of this project): listens on loopback and delivers
// each published message to every connection subscribed to exactly its address, the publisher
// included.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MessageBroker
{
    public class Broker : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly Dictionary<BrokerLink, HashSet<string>> _subscriptions = new Dictionary<BrokerLink, HashSet<string>>();

        /// <summary>
        /// Port 0 takes a free port; Port tells which once started.
        /// </summary>
        public Broker(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start()
        {
            _listener.Start();
            new Thread(AcceptConnections) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_subscriptions)
            {
                foreach (var link in _subscriptions.Keys)
                    link.Dispose();
            }
        }

        private void AcceptConnections()
        {
            try
            {
                while (true)
                {
                    var link = new BrokerLink(_listener.AcceptTcpClient());
                    lock (_subscriptions)
                        _subscriptions.Add(link, new HashSet<string>());
                    new Thread(() => Serve(link)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        private void Serve(BrokerLink link)
        {
            while (link.Receive(out var operation, out var text, out var message))
            {
                if (operation == BrokerLink.Connect)
                    Console.WriteLine("connected: " + text);
                else if (operation == BrokerLink.Subscribe)
                    lock (_subscriptions)
                        _subscriptions[link].Add(text);
                else if (operation == BrokerLink.Publish)
                    foreach (var subscriber in SubscribersOf(text))
                    {
                        try
                        {
                            subscriber.Send(BrokerLink.Deliver, text, message);
                        }
                        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                        {
                            // A closed subscriber is removed by its own connection's thread.
                        }
                    }
            }
            lock (_subscriptions)
                _subscriptions.Remove(link);
            link.Dispose();
        }

        private List<BrokerLink> SubscribersOf(string address)
        {
            var subscribers = new List<BrokerLink>();
            lock (_subscriptions)
            {
                foreach (var subscription in _subscriptions)
                {
                    if (subscription.Value.Contains(address))
                        subscribers.Add(subscription.Key);
                }
            }
            return subscribers;
        }
    }
}
