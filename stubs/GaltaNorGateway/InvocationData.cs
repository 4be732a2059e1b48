// Stand-in for the gateway's shared library (not part of this project): the data contracts that
// master and worker exchange.
using System;
using System.Runtime.Serialization;

namespace GaltaNorGateway.Domain.Wcf.InvocationData
{
    /// <summary>
    /// Where the worker finds the message broker.
    /// </summary>
    [DataContract]
    public class ConnectionData
    {
        [DataMember] public string Host { get; private set; }
        [DataMember] public int Port { get; private set; }

        public ConnectionData(string host, int port)
        {
            Host = host;
            Port = port;
        }
    }

    [DataContract]
    public class PublishData
    {
        [DataMember] public string Address { get; private set; }
        [DataMember] public byte[] Message { get; private set; }
        [DataMember] public TimeSpan Timeout { get; private set; }

        public PublishData(string address, byte[] message, TimeSpan timeout)
        {
            Address = address;
            Message = message;
            Timeout = timeout;
        }
    }

    [DataContract]
    public class SubscribeData
    {
        [DataMember] public string Address { get; private set; }
        [DataMember] public TimeSpan Timeout { get; private set; }

        public SubscribeData(string address, TimeSpan timeout)
        {
            Address = address;
            Timeout = timeout;
        }
    }

    /// <summary>
    /// A message the broker delivered to the worker.
    /// </summary>
    [DataContract]
    public class ReceivedMessageData
    {
        [DataMember] public string Address { get; private set; }
        [DataMember] public byte[] Message { get; private set; }

        public ReceivedMessageData(string address, byte[] message)
        {
            Address = address;
            Message = message;
        }
    }
}
