// The library's example: subscribes to the given addresses, prints each received message as
// "<address>: <text>" and publishes each line "<address> <text>" read from standard input.
using DrabeMex.ApplicationServices;
using DrabeMex.Domain;
using GaltaNorGateway.Domain.Wcf.InvocationData;
using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace DrabeMex.Example
{
    static class Program
    {
        static int Main(string[] args)
        {
            // At least six arguments are needed because the addresses begin at args[5], and the
            // third must name the mode; for example "localhost 7000 auto me hb news" subscribes to
            // news with hb as the heartbeat address.
            if (args.Length < 6 || (args[2] != "auto" && args[2] != "explicit"))
            {
                Console.Error.WriteLine("usage: Example.exe <broker host> <broker port> auto|explicit <client id> <heartbeat address, empty for none> <address>...");
                return 1;
            }

            var clientId = args[3];
            // The heartbeat message includes the client id. With CancellationToken.None, the
            // client is ended by the Dispose at the end of the using block.
            var settings = new ClientSettings(CancellationToken.None, new ConnectionData(args[0], int.Parse(args[1])),
                args[4], Encoding.UTF8.GetBytes("heartbeat of " + clientId));
            using (var client = new GatewayClientFactory().Build(settings))
            {
                client.OnMessagingMsgPublishReceived += e => Console.WriteLine($"{e.Address}: {Encoding.UTF8.GetString(e.Message)}");
                if (args[2] == "auto")
                    client.StartWithAutoReconnecting(clientId);
                else
                    client.StartWithExplicitConnect(clientId);

                foreach (var address in args.Skip(5))
                    client.Subscribe(new SubscribeData(address, TimeSpan.MaxValue));

                string line;
                // ReadLine returns null at the end of input, which ends the loop and disposes the
                // client.
                while ((line = Console.ReadLine()) != null)
                {
                    // A count of 2 keeps spaces in the text: "news hello world" gives address news
                    // and text "hello world". A line without a space is all address, with an empty
                    // message.
                    var parts = line.Split(new[] { ' ' }, 2);
                    client.Publish(new PublishData(parts[0], Encoding.UTF8.GetBytes(parts.Length > 1 ? parts[1] : ""), TimeSpan.MaxValue));
                }
            }
            return 0;
        }
    }
}
