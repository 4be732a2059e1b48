// Stand-in for the message broker (not part of this project): MessageBroker.exe <port>.
using System;
using System.Threading;

namespace MessageBroker
{
    static class Program
    {
        static void Main(string[] args)
        {
            var broker = new Broker(int.Parse(args[0]));
            broker.Start();
            Console.WriteLine("listening on localhost:" + broker.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
