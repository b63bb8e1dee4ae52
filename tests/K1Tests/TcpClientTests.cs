/*
 * Tests the K1 TCP clients (K1Client, K1TcpClient, K1X2Client and K1MarketClient) as configured
 * from INI files. It covers logging on connect, failover to a second server with LastNum saved,
 * OnConnect counts, closing silent sockets before giving up, X2 requests and publishes, and
 * GetInstance clients built from K1TCP.ini. The small subclasses start themselves inside their
 * constructors. RecordingLogger, installed through K1TcpLoggerFactory.Logger, lets tests block
 * until an expected log line appears. DefaultIniFixture writes K1TCP.ini and keeps one gateway
 * running for all DefaultIniTests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using JALROZO.K1TCP;
using K1Gateway;
using Xunit;

namespace K1Tests
{
    /// <summary>Records what K1Client logs and signals when an expected line arrives.</summary>
    internal sealed class RecordingLogger : IK1TcpLogger
    {
        /// <summary>
        /// Every access locks this list, and the same object serves as the Monitor that wakes
        /// WaitFor.
        /// </summary>
        private readonly List<string> lines = new List<string>();

        /// <summary>
        /// PulseAll wakes every waiting WaitFor so each one rechecks for its own text.
        /// </summary>
        public void LogInfo(string info) { lock (lines) { lines.Add(info); Monitor.PulseAll(lines); } }

        public void LogError(string error) => LogInfo(error);

        /// <summary>
        /// Returns true once any logged line contains text, including lines logged before the call;
        /// otherwise it gives up after TestFiles.Wait ms. The remaining time is recomputed on each
        /// wake and clamped at 0, so a wake past the deadline makes Wait(0) return false instead of
        /// passing a negative timeout, which Monitor.Wait rejects.
        /// </summary>
        public bool WaitFor(string text)
        {
            var until = DateTime.Now.AddMilliseconds(TestFiles.Wait);
            lock (lines)
            {
                while (!lines.Any(l => l.Contains(text)))
                {
                    if (!Monitor.Wait(lines, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds)))
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }

    /// <summary>A K1Client that starts itself from its own INI, as K1MarketClient does.</summary>
    internal sealed class StartedK1Client : K1Client
    {
        /// <summary>
        /// ConfigFileName and the out-of-limit handler are set before K1TcpClientStart, because
        /// starting runs inside the constructor and the tests find the client already connected or
        /// given up once it returns.
        /// </summary>
        public StartedK1Client(string iniName, OnReConnectOutOfLimit outOfLimit = null)
        {
            ConfigFileName = iniName;
            OnReConnectOutOfLimit += outOfLimit;
            K1TcpClientStart();
        }
    }

    /// <summary>A client that subscribes OnConnect alone and counts it.</summary>
    internal sealed class ConnectCountingClient : K1TcpClient
    {
        public int Connects;

        public ConnectCountingClient(string iniName)
        {
            ConfigFileName = iniName;
            // Only OnConnect is subscribed, which is the case the reconnect test checks.
            OnConnect += c => Connects++;
            K1TcpClientStart();
        }
    }

    public class TcpClientTests
    {
        /// <summary>
        /// Builds an X2 request with destination "quotes", service "svc" and a UTF-8 body, setting
        /// PackLen to the body's byte count. SdkClientTests and DefaultIniTests share it.
        /// </summary>
        internal static K1X2Msg X2Request(int packType, string body)
        {
            var msg = K1X2Msg.MakeRequestMsg();
            msg.PackType = packType;
            msg.DestUrl = "quotes";
            msg.Service = "svc";
            msg.PackData = Encoding.UTF8.GetBytes(body);
            msg.PackLen = msg.PackData.Length;
            return msg;
        }

        [Fact]
        public void K1ClientConnectsAndLogsAnEchoedFrame()
        {
            var gateway = new GatewayServer(0);
            int port = gateway.Start();
            TestFiles.WriteIni("k1client.ini", $"[SYSTEM]\nMaxReConnTimes=3\n[SERVER]\nServerNum=1\nIP1=127.0.0.1\nPort1={port}\n");
            var logger = new RecordingLogger();
            // The logger is installed before the client is built, because the constructor already
            // connects and logs.
            K1TcpLoggerFactory.Logger = logger;
            var client = new StartedK1Client("k1client.ini");
            try
            {
                Assert.True(logger.WaitFor("连接成功"));
                Assert.True(client.Connected);
                var raw = Encoding.UTF8.GetBytes("echo me");
                // The gateway echoes the raw frame, and the client is expected to log its text
                // after the received-data prefix.
                Assert.True(client.Send(new K1BaseMsg { Protocal = K1Util.PROTOCAL_K1_JSON, Sequence = 99, RawData = raw, Length = raw.Length }));
                Assert.True(logger.WaitFor("收到数据：echo me"));
            }
            finally
            {
                client.Dispose();
                gateway.Stop();
            }
        }

        [Fact]
        public void ReConnectMovesOnToTheSecondServerAndSavesLastNum()
        {
            var gateway = new GatewayServer(0);
            int port = gateway.Start();
            // No LastNum in the last section: saving it adds the key there.
            string path = TestFiles.WriteIni("failover.ini", $"[SYSTEM]\nStrategy=1\nMaxReConnTimes=1\nMaxSwitchTimes=1\n[SERVER]\nServerNum=2\nIP1=127.0.0.1\nPort1={TestFiles.ClosedPort()}\nIP2=127.0.0.1\nPort2={port}\n");
            // Host 1 is on a closed port. With one reconnect and one switch allowed, construction
            // ends connected to host 2 and writes LastNum 2 into [SERVER].
            var client = new StartedK1Client("failover.ini");
            try
            {
                Assert.True(client.Connected);
                Assert.Equal(port, client.Port);
                Assert.Equal("2", K1IniHelper.Read("SERVER", "LastNum", "", path));
            }
            finally
            {
                client.Dispose();
                gateway.Stop();
            }
        }

        [Fact]
        public void OnConnectIsRaisedForEveryReconnectWithoutAnOnDisconnectSubscriber()
        {
            var gateway = new GatewayServer(0);
            TestFiles.WriteIni("connect-only.ini", $"[SERVER]\nServerNum=1\nIP1=127.0.0.1\nPort1={gateway.Start()}\n");
            var client = new ConnectCountingClient("connect-only.ini");
            try
            {
                // Construction connects once, and ReConnectForChangeAddress must raise OnConnect a
                // second time.
                Assert.Equal(1, client.Connects);
                Assert.True(client.ReConnectForChangeAddress());
                Assert.Equal(2, client.Connects);
            }
            finally
            {
                client.Dispose();
                gateway.Stop();
            }
        }

        [Fact]
        public void FailoverClosesUnansweredSocketsThenTellsEveryOutOfLimitSubscriber()
        {
            // A peer that accepts and never answers a heartbeat, listed as both servers.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            int port = ((IPEndPoint)silent.LocalEndpoint).Port;
            // A 100 ms heartbeat wait lets the silent peer be treated as dead quickly, and both
            // host entries point at the same listener.
            TestFiles.WriteIni("silent.ini", $"[SYSTEM]\nStrategy=1\nMaxReConnTimes=1\nMaxSwitchTimes=1\nHeartbeatWaitTime=100\n[SERVER]\nServerNum=2\nIP1=127.0.0.1\nPort1={port}\nIP2=127.0.0.1\nPort2={port}\n");
            // The count of 2 is reached only if OnReConnectOutOfLimit reaches both entries of the
            // combined handler + handler delegate.
            var outOfLimit = new CountdownEvent(2);
            OnReConnectOutOfLimit handler = () => outOfLimit.Signal();
            var client = new StartedK1Client("silent.ini", handler + handler);
            try
            {
                TestFiles.AssertSet(outOfLimit.WaitHandle, "both OnReConnectOutOfLimit subscribers");
                Assert.False(client.Connected);
                // The first connect and the switch to server 1 failed before the switch to server 2.
                foreach (var failed in new[] { silent.AcceptSocket(), silent.AcceptSocket() })
                {
                    failed.ReceiveTimeout = TestFiles.Wait;
                    var buffer = new byte[64];
                    // Receive returns 0 once the client has closed its end. A socket left open
                    // would instead throw after ReceiveTimeout and fail the test.
                    while (failed.Receive(buffer) > 0)
                    {
                    }
                }
            }
            finally
            {
                client.Dispose();
                silent.Stop();
            }
        }

        [Fact]
        public void X2ClientRequestsAndPublishes()
        {
            var gateway = new GatewayServer(0);
            int port = gateway.Start();
            // AsyncTimeout 0 waits without limit; SyncTimeout is the sync wait, not ReconnWaitTime.
            string path = TestFiles.WriteIni("x2client.ini", $"[SYSTEM]\nAsyncTimeout=0\nSyncTimeout=2000\nReconnWaitTime=30000\n[SERVER]\nServerNum=1\nLastNum=1\nIP1=127.0.0.1\nPort1={port}\n");
            // Both clients share one INI and one gateway: the publisher sends and the subscriber
            // receives the pushes.
            var publisher = new K1X2Client(new ServerConfig { ConfigFullPath = path });
            var subscriber = new K1X2Client(new ServerConfig { ConfigFullPath = path });
            var pushed = new ManualResetEvent(false);
            K1X2Msg push = null;
            subscriber.OnSubGateway += (c, msg) => { push = msg; pushed.Set(); };
            try
            {
                publisher.StartClient();
                subscriber.StartClient();

                var answer = publisher.RequestAsync(X2Request(0, "async")).Result;
                Assert.Equal(new object[] { 1, "quotes", "svc", "async" }, new object[] { answer.PackType, answer.DestUrl, answer.Service, Encoding.UTF8.GetString(answer.PackData) });

                Assert.Equal("sync", Encoding.UTF8.GetString(publisher.RequestSync(X2Request(0, "sync")).PackData));
                var watch = Stopwatch.StartNew();
                // The gateway never answers pack type 5, so RequestSync returns null after
                // waiting. The 1900–15000 ms range shows it neither returned early nor waited
                // 30000 ms.
                Assert.Null(publisher.RequestSync(X2Request(5, "the gateway answers no pack type 5")));
                Assert.InRange(watch.ElapsedMilliseconds, 1900, 15000);

                var called = new ManualResetEvent(false);
                K1X2Msg callbackAnswer = null;
                // The callback overload returns the sequence assigned to the request, and the
                // answer passed to the callback must carry that same sequence.
                int seq = publisher.RequestAsync(X2Request(0, "callback"), (res, req, state) => { callbackAnswer = res; called.Set(); });
                TestFiles.AssertSet(called, "callback answered");
                Assert.Equal(seq, callbackAnswer.Sequence);
                Assert.Equal("callback", Encoding.UTF8.GetString(callbackAnswer.PackData));

                // The type 9 publish is answered to the publisher and pushed to the subscriber's
                // OnSubGateway.
                Assert.Equal(1, publisher.RequestAsync(X2Request(9, "news")).Result.PackType);
                TestFiles.AssertSet(pushed, "publish reached the other client");
                Assert.Equal(new object[] { 9, "quotes", "news" }, new object[] { push.PackType, push.DestUrl, Encoding.UTF8.GetString(push.PackData) });
            }
            finally
            {
                publisher.Dispose();
                subscriber.Dispose();
                gateway.Stop();
            }
        }
    }

    /// <summary>K1MarketClient() and K1X2Client() read K1TCP.ini beside the program, written once here.</summary>
    public sealed class DefaultIniFixture : IDisposable
    {
        /// <summary>
        /// One gateway, started by the constructor, serves both the [MARKET_SERVER] and [SERVER]
        /// sections written to K1TCP.ini.
        /// </summary>
        public readonly GatewayServer Gateway = new GatewayServer(0);

        public DefaultIniFixture()
        {
            int port = Gateway.Start();
            TestFiles.WriteIni("K1TCP.ini", $"[SYSTEM]\nSyncTimeout=5000\nMARKET_SERVER_EnableOptimal=true\n[MARKET_SERVER]\nServerNum=1\nLastNum=1\nIP1=127.0.0.1\nPort1={port}\n[SERVER]\nServerNum=1\nLastNum=1\nIP1=127.0.0.1\nPort1={port}\n");
        }

        /// <summary>
        /// The gateway is stopped after all tests in DefaultIniTests have run.
        /// </summary>
        public void Dispose() => Gateway.Stop();
    }

    public class DefaultIniTests : IClassFixture<DefaultIniFixture>
    {
        [Fact]
        public void MarketClientRequestsAreAnswered()
        {
            var client = K1MarketClient.GetInstance();
            // GetInstance has started the client; StartClient pings the hosts and keeps one connection.
            client.StartClient();
            // Single() also confirms that exactly one market host was read, and its Latecy must
            // have been set positive by the ping.
            Assert.True(client.ServerCfg.HostAddress.Single().Latecy > 0);
            var req = new K1MarketRequest { Method = "quote", Params = new byte[] { 4, 5, 6 } };

            var res = client.RequestAsync(req).Result;
            // The market answer echoes the request's Sequence with ErrorNo 0 and returns Params
            // unchanged as ResponseResult.
            Assert.Equal(new object[] { req.Sequence, 0 }, new object[] { res.Sequence, res.ErrorNo });
            Assert.Equal(req.Params, res.ResponseResult);

            var called = new ManualResetEvent(false);
            K1MarketResponse callbackRes = null;
            // The callback overload returns the request's sequence, which the response passed to
            // the callback must match.
            int seq = client.MarketRequestAsync(new K1MarketRequest { Params = new byte[] { 7 } }, (r, q, state) => { callbackRes = r; called.Set(); });
            TestFiles.AssertSet(called, "market callback");
            Assert.Equal(seq, callbackRes.Sequence);
            Assert.Equal(new byte[] { 7 }, callbackRes.ResponseResult);

            Assert.Equal(new byte[] { 8 }, client.MarketRequestSync(new K1MarketRequest { Params = new byte[] { 8 } }).ResponseResult);
        }

        [Fact]
        public void X2ClientGetInstanceStartsFromK1TcpIni()
        {
            // Relies on the K1TCP.ini written by the fixture rather than on any config passed in.
            var client = K1X2Client.GetInstance();
            var pushed = new ManualResetEvent(false);
            client.OnSubGateway += (c, msg) => pushed.Set();
            client.StartClient();

            Assert.True(client.Connected);
            Assert.Equal("hi", Encoding.UTF8.GetString(client.RequestAsync(TcpClientTests.X2Request(0, "hi")).Result.PackData));
            // Wait() completes the publish request before the test blocks on its push reaching
            // this same client.
            client.RequestAsync(TcpClientTests.X2Request(9, "pub")).Wait();
            TestFiles.AssertSet(pushed, "publish reached OnSubGateway");
        }
    }
}
