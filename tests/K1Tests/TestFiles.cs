using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Clients share static state (sequence counters, reconnect limits, the logger), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace K1Tests
{
    internal static class TestFiles
    {
        internal const int Wait = 15000;

        /// <summary>Writes an INI beside the assemblies, where the clients look for theirs (UTF-8 unless given).</summary>
        internal static string WriteIni(string name, string content, Encoding encoding = null)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            File.WriteAllText(path, content, encoding ?? new UTF8Encoding(false));
            return path;
        }

        /// <summary>A loopback port that nothing listens on.</summary>
        internal static int ClosedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static void AssertSet(WaitHandle handle, string what)
        {
            Assert.True(handle.WaitOne(Wait), what);
        }
    }
}
