// Stand-in for the message broker (not part of this project): one connection to it, carrying
// frames of an operation, an address or client id, and a message.
using System;
using System.IO;
using System.Net.Sockets;

namespace MessageBroker
{
    public class BrokerLink : IDisposable
    {
        public const byte Connect = 1, Subscribe = 2, Publish = 3, Deliver = 4;

        private readonly TcpClient _client;
        private readonly BinaryReader _reader;
        private readonly BinaryWriter _writer;

        public BrokerLink(TcpClient client)
        {
            _client = client;
            _client.NoDelay = true;
            _reader = new BinaryReader(client.GetStream());
            _writer = new BinaryWriter(client.GetStream());
        }

        /// <summary>
        /// Connects to the broker under the given client id.
        /// </summary>
        public BrokerLink(string host, int port, string clientId) : this(new TcpClient(host, port))
        {
            Send(Connect, clientId, new byte[0]);
        }

        public void Send(byte operation, string text, byte[] message)
        {
            lock (_writer)
            {
                _writer.Write(operation);
                _writer.Write(text);
                _writer.Write(message.Length);
                _writer.Write(message);
                _writer.Flush();
            }
        }

        /// <summary>
        /// Reads the next frame; false once the link is closed.
        /// </summary>
        public bool Receive(out byte operation, out string text, out byte[] message)
        {
            try
            {
                operation = _reader.ReadByte();
                text = _reader.ReadString();
                message = _reader.ReadBytes(_reader.ReadInt32());
                return true;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                operation = 0;
                text = null;
                message = null;
                return false;
            }
        }

        public void Dispose()
        {
            _client.Close();
        }
    }
}
