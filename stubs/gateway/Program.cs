// Stand-in gateway server, started by hand: one listener on 127.0.0.1 per port given.
using System;
using System.Threading;

namespace K1Gateway
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            foreach (var arg in args)
            {
                var server = new GatewayServer(int.Parse(arg));
                Console.WriteLine($"gateway stand-in listening on 127.0.0.1:{server.Start()}");
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
