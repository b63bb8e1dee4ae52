/*
 * Exercises K1X2SdkClient and K1MarketClient against GatewayServer instances started on free
 * ports. It covers requests and pushes, connection events, server-list edits written through to an
 * INI file, failover to the next host, giving up on reconnects, refusal of encrypt type 3, and
 * optimal host selection. Each test builds its settings either in code through Config or from an
 * INI written by TestFiles. It then starts the client and blocks on ManualResetEvents that the
 * client's events set. Clients are disposed and gateways stopped in finally blocks, so a failing
 * assertion still releases sockets.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;
using JALROZO.K1TCP;
using K1Gateway;
using Xunit;

namespace K1Tests
{
    /// <summary>A K1X2SdkClient whose constructor callback points it at another INI section.</summary>
    internal sealed class NamedSdkClient : K1X2SdkClient
    {
        /// <summary>
        /// The callback receives the client under construction and sets its serverName to the given
        /// section, which lets ServerListEditsKeepTheIniInStep read and write its hosts in
        /// [QUOTES].
        /// </summary>
        public NamedSdkClient(ServerConfig config, string section) : base(config, c => ((NamedSdkClient)c).serverName = section)
        {
        }
    }

    public class SdkClientTests
    {
        /// <summary>
        /// Adds one HostAddress entry per port, indexed from 1, with the first marked default;
        /// HostNum is the port count and LastNum is 1. For example, Config(7000, 7001) yields item
        /// 1 on 7000 (default) and item 2 on 7001. ports needs at least one element because
        /// ports[0] is read. The 100 ms reconnect and switch waits, with two tries each, keep the
        /// failover tests short.
        /// </summary>
        private static ServerConfig Config(params int[] ports)
        {
            var config = new ServerConfig
            {
                Ip = "127.0.0.1", Port = ports[0], HostNum = ports.Length, LastNum = 1,
                HeartbeatWaitTime = 1000, ReconnWaitTime = 100, MaxReConnTimes = 2, ReConnectFailSwitchTime = 100,
                SwitchTime = 100, MaxSwitchTimes = 2, SyncTimeout = 5000, AsyncTimeout = 5000, BatchCount = 100
            };
            for (int i = 0; i < ports.Length; i++)
            {
                config.HostAddress.Add(new ServerItem { Index = i + 1, IP = "127.0.0.1", Port = ports[i], IsDefault = i == 0 });
            }
            return config;
        }

        [Fact]
        public void RequestsPublishesAndConnectionEvents()
        {
            var gateway = new GatewayServer(0);
            // Start returns the port the gateway listens on, and the client is pointed at that
            // port.
            int port = gateway.Start();
            var config = Config(port, TestFiles.ClosedPort());
            // The default is the unreachable second host, until optimal selection picks the gateway.
            config.EnableOptimal = true;
            // Port, LastNum and both IsDefault flags are changed together, so every setting names
            // host 2 as the starting default.
            config.Port = config.HostAddress[1].Port;
            config.LastNum = 2;
            config.HostAddress[0].IsDefault = false;
            config.HostAddress[1].IsDefault = true;
            var client = new K1X2SdkClient(config);
            var connected = new ManualResetEvent(false);
            var disconnected = new ManualResetEvent(false);
            var pushed = new ManualResetEvent(false);
            K1X2Msg push = null;
            client.OnConnect += c => connected.Set();
            client.OnDisconnect += c => disconnected.Set();
            client.OnSubGateway += (c, msg) => { push = msg; pushed.Set(); };
            try
            {
                client.StartClient();
                TestFiles.AssertSet(connected, "OnConnect");
                Assert.True(client.Connected);
                // After connecting, optimal selection is expected to have flipped the flags set
                // above, making host 1 (the gateway) the default.
                Assert.Equal(new[] { true, false }, client.GetServerItems().ConvertAll(i => i.IsDefault));

                // The gateway answers a pack type 0 request with pack type 1 and echoes the
                // destination, service and body.
                var answer = client.RequestAsync(TcpClientTests.X2Request(0, "async")).Result;
                Assert.Equal(new object[] { 1, "quotes", "svc", "async" }, new object[] { answer.PackType, answer.DestUrl, answer.Service, Encoding.UTF8.GetString(answer.PackData) });
                Assert.Equal("sync", Encoding.UTF8.GetString(client.RequestSync(TcpClientTests.X2Request(0, "sync")).PackData));

                // Pack type 9 is both answered with type 1 and delivered back to this same client
                // through OnSubGateway, keeping its original type and body.
                Assert.Equal(1, client.RequestAsync(TcpClientTests.X2Request(9, "news")).Result.PackType);
                TestFiles.AssertSet(pushed, "OnSubGateway");
                Assert.Equal(new object[] { 9, "news" }, new object[] { push.PackType, Encoding.UTF8.GetString(push.PackData) });

                // After pinging, host 1's State ends with a millisecond latency, while host 2 gets
                // the failure text.
                Assert.True(client.TryPingServerItems());
                Assert.EndsWith("ms", client.GetServerItems()[0].State);
                Assert.Equal("连接失败", client.GetServerItems()[1].State);
                Assert.Equal($"连接127.0.0.1:{port}成功", client.AddressPortState("127.0.0.1", port, out _));

                // DisConnect must raise OnDisconnect and leave Connected false.
                client.DisConnect();
                TestFiles.AssertSet(disconnected, "OnDisconnect");
                Assert.False(client.Connected);
            }
            finally
            {
                client.Dispose();
                gateway.Stop();
            }
        }

        [Fact]
        public void ServerListEditsKeepTheIniInStep()
        {
            // Two hosts in [QUOTES] with host 1 as default.
            string path = TestFiles.WriteIni("sdk-list.ini", "[SYSTEM]\nStrategy=1\n[QUOTES]\nServerNum=2\nLastNum=1\nServerName1=a\nIP1=127.0.0.1\nPort1=9001\nServerName2=b\nIP2=127.0.0.2\nPort2=9002\n");
            var client = new NamedSdkClient(new ServerConfig { ConfigFullPath = path }, "QUOTES");
            var changed = new List<string>();
            client.OnDefaultServerItemChanged += item => changed.Add(item.ServerName);
            // Reads a [QUOTES] key straight from the file, returning "-" when the key is absent,
            // so the asserts check what was persisted rather than in-memory state.
            string Ini(string key) => K1IniHelper.Read("QUOTES", key, "-", path);
            try
            {
                Assert.Equal(new[] { "a", "b" }, client.GetServerItems().ConvertAll(i => i.ServerName));
                Assert.True(client.GetServerItems()[0].IsDefault);

                // Adding c as default appends it as index 3 and writes ServerNum and LastNum as 3.
                // changed stays empty, so a new default added this way raises no
                // OnDefaultServerItemChanged.
                Assert.True(client.TryAddServerItem(new ServerItem { ServerName = "c", IP = "127.0.0.3", Port = 9003, IsDefault = true }));
                Assert.Equal(new[] { "3", "3", "127.0.0.3", "9003" }, new[] { Ini("ServerNum"), Ini("LastNum"), Ini("IP3"), Ini("Port3") });
                Assert.Empty(changed);

                // Replacing the default with a non-default item promotes the first host.
                Assert.True(client.TryUpdateServerItem(new ServerItem { Index = 3, ServerName = "d", IP = "127.0.0.4", Port = 9004 }));
                // Index 3 is overwritten in place, and the promotion of a is reported through
                // OnDefaultServerItemChanged.
                Assert.Equal(new[] { "1", "d", "127.0.0.4" }, new[] { Ini("LastNum"), Ini("ServerName3"), Ini("IP3") });
                Assert.Equal(new[] { "a" }, changed);

                // Removal matches by name, IP and port rather than Index. The remaining hosts
                // shift down, so b becomes 1 and d becomes 2, and IP3 reads "-". b, now first,
                // becomes the default and is reported.
                Assert.True(client.TryRemoveServerItem(new ServerItem { ServerName = "a", IP = "127.0.0.1", Port = 9001 }));
                Assert.Equal(new[] { "2", "1", "b", "d", "-" }, new[] { Ini("ServerNum"), Ini("LastNum"), Ini("ServerName1"), Ini("ServerName2"), Ini("IP3") });
                Assert.Equal(new[] { "a", "b" }, changed);

                // Index is 1-based, so 2 selects d and LastNum becomes 2. changed still has two
                // entries, so setting the default by index raises no event here.
                Assert.True(client.TrySetDefaultServerItemByIndex(2));
                Assert.Equal("2", Ini("LastNum"));
                Assert.True(client.GetServerItems()[1].IsDefault);
                Assert.Equal(2, changed.Count);

                // An update that makes another host the default clears the old default.
                Assert.True(client.TryUpdateServerItem(new ServerItem { Index = 1, ServerName = "b", IP = "127.0.0.2", Port = 9002, IsDefault = true }));
                // b at index 1 becomes the default, d's flag is cleared, and LastNum returns to 1.
                Assert.Equal(new[] { true, false }, client.GetServerItems().ConvertAll(i => i.IsDefault));
                Assert.Equal("1", Ini("LastNum"));
            }
            finally
            {
                client.Dispose();
            }
        }

        [Fact]
        public void PollingSwitchesToTheNextServerWhenTheFirstGoesDown()
        {
            var first = new GatewayServer(0);
            var second = new GatewayServer(0);
            int firstPort = first.Start(), secondPort = second.Start();
            // Config makes the first gateway the default, so the client starts on it.
            var client = new K1X2SdkClient(Config(firstPort, secondPort));
            var connected = new ManualResetEvent(false);
            var switched = new ManualResetEvent(false);
            int offered = 0, switchedTo = 0;
            client.OnConnect += c => connected.Set();
            // Returning true accepts the offered host; offered records the port that was proposed.
            client.OnAutoSwicthIpConnecting += (ip, port) => { offered = port; return true; };
            client.OnAutoSwicthIpConnected += (ip, port) => { switchedTo = port; switched.Set(); };
            try
            {
                client.StartClient();
                TestFiles.AssertSet(connected, "first connect");
                // Stopping the first gateway drops the link, which should drive the client to
                // switch to the second host.
                first.Stop();
                TestFiles.AssertSet(switched, "OnAutoSwicthIpConnected");
                // Both the offer and the connected event name the second port; the peer address
                // and a fresh request then confirm that traffic goes there.
                Assert.Equal(new[] { secondPort, secondPort }, new[] { offered, switchedTo });
                Assert.Equal($"127.0.0.1:{secondPort}", client.GetPeerAddr());
                Assert.Equal("up", Encoding.UTF8.GetString(client.RequestAsync(TcpClientTests.X2Request(0, "up")).Result.PackData));
            }
            finally
            {
                client.Dispose();
                // The first gateway was already stopped above, so only the second is stopped here.
                second.Stop();
            }
        }

        [Fact]
        public void WithoutAHostListReconnectEndsOutOfLimit()
        {
            var gateway = new GatewayServer(0);
            var config = Config(gateway.Start());
            // With HostAddress empty there is no other host to switch to. Once the gateway stops,
            // reconnecting is expected to end in OnReConnectOutOfLimit.
            config.HostAddress.Clear();
            var client = new K1X2SdkClient(config);
            var connected = new ManualResetEvent(false);
            var outOfLimit = new ManualResetEvent(false);
            client.OnConnect += c => connected.Set();
            client.OnReConnectOutOfLimit += () => outOfLimit.Set();
            try
            {
                client.StartClient();
                TestFiles.AssertSet(connected, "connect");
                gateway.Stop();
                TestFiles.AssertSet(outOfLimit, "OnReConnectOutOfLimit");
            }
            finally
            {
                client.Dispose();
            }
        }

        [Fact]
        public void LicenceCertificateOfEncryptType3IsRefused()
        {
            var gateway = new GatewayServer(0);
            var config = Config(gateway.Start());
            // With EncryptType 3, StartClient returns without connecting, and the refusal shows
            // only in a K1TcpInfo message naming X2mbSdkConnect and licence.
            config.EncryptType = 3;
            var client = new K1X2SdkClient(config);
            var infos = new List<string>();
            client.K1TcpInfo += info => infos.Add(info);
            try
            {
                client.StartClient();
                Assert.False(client.Connected);
                Assert.Contains(infos, i => i.Contains("X2mbSdkConnect error :licence"));
            }
            finally
            {
                client.Dispose();
                gateway.Stop();
            }
        }

        [Fact]
        public void MarketClientWithEnableOptimalSavesTheFastestReachableHost()
        {
            var gateway = new GatewayServer(0);
            int port = gateway.Start();
            // MARKET_SERVER_EnableOptimal in [SYSTEM] enables optimal selection for
            // [MARKET_SERVER]. Host 1 is on a closed port and host 2 is the gateway, while LastNum
            // starts at 1.
            string path = TestFiles.WriteIni("market-optimal.ini", $"[SYSTEM]\nMARKET_SERVER_EnableOptimal=true\n[MARKET_SERVER]\nServerNum=2\nLastNum=1\nIP1=127.0.0.1\nPort1={TestFiles.ClosedPort()}\nIP2=127.0.0.1\nPort2={port}\n");
            var client = new K1MarketClient(new ServerConfig { ConfigFullPath = path });
            try
            {
                client.StartClient();
                // StartClient must write LastNum 2 back to the INI and connect to the gateway's
                // port.
                Assert.Equal("2", K1IniHelper.Read("MARKET_SERVER", "LastNum", "", path));
                Assert.True(client.Connected);
                Assert.Equal(port, client.Port);
            }
            finally
            {
                client.Dispose();
                gateway.Stop();
            }
        }
    }
}
