/*
 * Drives X2MBClient against either a GatewayServer or a bare TcpListener. The call order is: set
 * options, then X2mbSdkInit, X2mbSdkSetEventCallback and X2mbSdkConnect. It checks sync and async
 * requests with answers on OnMsg and pushes on OnPush, serialisation round trips, ping and error
 * text lookups, and discarding unanswered requests and giving up when the link drops. Calls return
 * integer codes, 0 on success, and the text for a code is fetched with X2mbSdkGetErrorInfo.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using K1Gateway;
using X2mbsdkSharp;
using Xunit;

namespace K1Tests
{
    public class SdkTests
    {
        private static X2MBClient Connect(int port, params (X2mbClientOption, string)[] options)
        {
            var client = new X2MBClient();
            Assert.Equal(0, client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_SERVER_HOST, "127.0.0.1"));
            Assert.Equal(0, client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_SERVER_PORT, port.ToString()));
            foreach (var (option, value) in options)
            {
                Assert.Equal(0, client.X2mbSdkSetOption(option, value));
            }
            return client;
        }

        /// <summary>
        /// Builds a request on the client's own empty message, with the given pack type and id,
        /// topic "quotes" and a UTF-8 body.
        /// </summary>
        private static X2Message Request(X2MBClient client, int packType, long packId, string data)
        {
            var msg = client.CreateEmptyMessage();
            msg.SetPackType(packType);
            msg.SetPackId(packId);
            msg.SetTopic("quotes");
            msg.SetPackData(Encoding.UTF8.GetBytes(data));
            return msg;
        }

        [Fact]
        public void ClientRequestsAnswersAndPushes()
        {
            var gateway = new GatewayServer(0);
            int port = gateway.Start();
            // Trace ids are enabled so the sync response below carries a non-empty GetTraceId.
            var client = Connect(port, (X2mbClientOption.CLIENT_OPTION_ENABLE_TRACEID, "true"));
            var connected = new ManualResetEvent(false);
            var answered = new ManualResetEvent(false);
            var pushed = new ManualResetEvent(false);
            string answer = null, push = null;
            client.OnConnect += () => connected.Set();
            client.OnMsg += m => { answer = $"{m.GetPackType()}:{m.GetPackId()}:{Encoding.UTF8.GetString(m.GetPackData())}"; answered.Set(); };
            client.OnPush += m => { push = $"{m.GetPackType()}:{m.GetPackId()}:{m.GetTopic()}:{Encoding.UTF8.GetString(m.GetPackData())}"; pushed.Set(); };
            try
            {
                // Handlers are attached before init, callback registration and connect, so events
                // raised during connect reach them.
                Assert.Equal(0, client.X2mbSdkInit());
                Assert.Equal(0, client.X2mbSdkSetEventCallback());
                Assert.Equal(0, client.X2mbSdkConnect());
                TestFiles.AssertSet(connected, "OnConnect");
                Assert.Equal(X2mbSdkConnectionStatus.CONN_STATUS_ESTABLISHED, client.X2mbSdkGetConnectionStatus());
                Assert.Equal($"127.0.0.1:{port}", client.X2mbSdkGetPeerAddr());

                Assert.Equal(0, client.X2mbSdkSendMsgAsync(Request(client, 0, 41, "async")));
                TestFiles.AssertSet(answered, "OnMsg");
                // The answer reaches OnMsg as pack type 1, with the request's id 41 and the echoed
                // body.
                Assert.Equal("1:41:async", answer);

                var sync = Request(client, 0, 42, "sync");
                // A non-ASCII ref value checks that the encoding given to SetRefValue and
                // GetRefValue round-trips it.
                sync.SetRefValue("réf", Encoding.UTF8);
                X2Message response = null;
                // X2mbSdkSendMsg blocks for up to 5000 ms and fills response through the ref
                // parameter.
                Assert.Equal(0, client.X2mbSdkSendMsg(sync, ref response, 5000));
                Assert.Equal(new object[] { 1, 42L, "sync", "réf" }, new object[] { response.GetPackType(), response.GetPackId(), Encoding.UTF8.GetString(response.GetPackData()), response.GetRefValue(Encoding.UTF8) });
                Assert.NotEmpty(response.GetTraceId());
                // The response is handed back with ReleaseMessage once its fields have been read.
                client.ReleaseMessage(response);

                Assert.Equal(0, client.X2mbSdkSendMsgAsync(Request(client, 9, 43, "news")));
                TestFiles.AssertSet(pushed, "OnPush");
                // The push keeps pack type 9 and the topic, but its pack id is 0 rather than the
                // request's 43.
                Assert.Equal("9:0:quotes:news", push);
            }
            finally
            {
                client.Dispose();
                gateway.Stop();
            }
        }

        [Fact]
        public void SerializeAndDeserializeKeepTheFields()
        {
            var client = new X2MBClient();
            var msg = Request(client, 0, 77, "payload");
            msg.SetReturnCode(-3);
            msg.SetProtocol(2);
            msg.SetService("svc");
            msg.SetFnUrl("fn");
            msg.SetToken("tk");
            msg.SetRefValue("ref");
            msg.SetRoutingKey("rk");
            // Every field set above must survive Serialize and X2mbSdkDeserializeMessage.
            // ChangeRequest2Answer returns 0 and turns pack type 0 into 1, and GetPackLen is 7,
            // the byte length of "payload".
            var copy = client.X2mbSdkDeserializeMessage(msg.Serialize());
            Assert.Equal(0, copy.ChangeRequest2Answer());
            Assert.Equal(new object[] { 1, 77L, "quotes", -3, 2, "svc", "fn", "tk", "ref", "rk", 7, "payload" },
                new object[] { copy.GetPackType(), copy.GetPackId(), copy.GetTopic(), copy.GetReturnCode(), copy.GetProtocol(), copy.GetService(), copy.GetFnUrl(), copy.GetToken(), copy.GetRefValue(), copy.GetRoutingKey(), copy.GetPackLen(), Encoding.UTF8.GetString(copy.GetPackData()) });
            client.ReleaseMessage(copy);
            client.ReleaseMessage(msg);
            client.Dispose();
        }

        [Fact]
        public void PingAndFailedCallsReportErrors()
        {
            var gateway = new GatewayServer(0);
            int port = gateway.Start();
            var client = new X2MBClient();
            try
            {
                int latency = 0;
                // Both pings return 0 with a positive latency; latency is reset in between so the
                // second assert tests only the second call.
                Assert.Equal(0, client.X2mbSdkPing("127.0.0.1", port, ref latency));
                Assert.True(latency > 0);
                latency = 0;
                Assert.Equal(0, client.X2mbSdkPingRealBackend("127.0.0.1", port, ref latency));
                Assert.True(latency > 0);

                // A ping to a closed port returns a nonzero code whose text is "connect failed".
                int closed = client.X2mbSdkPing("127.0.0.1", TestFiles.ClosedPort(), ref latency);
                Assert.NotEqual(0, closed);
                Assert.Equal("connect failed", client.X2mbSdkGetErrorInfo(closed));

                // A non-numeric port is rejected. That code becomes the last error, and the
                // last-error text starts with the code's own text.
                int bad = client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_SERVER_PORT, "not a port");
                Assert.NotEqual(0, bad);
                Assert.Equal(bad, client.X2mbSdkGetLastError());
                Assert.StartsWith(client.X2mbSdkGetErrorInfo(bad), client.X2mbSdkGetLastErrorInfo());

                // Sending before any connect fails, and the last error reads "not connected".
                Assert.NotEqual(0, client.X2mbSdkSendMsgAsync(Request(client, 0, 1, "x")));
                Assert.Equal("not connected", client.X2mbSdkGetErrorInfo(client.X2mbSdkGetLastError()));
            }
            finally
            {
                client.Dispose();
                gateway.Stop();
            }
        }

        [Fact]
        public void LinkLossDiscardsUnansweredRequestsThenGivesUp()
        {
            // A peer that accepts and never answers.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Two reconnect attempts 50 ms apart make the give-up arrive quickly.
            var client = Connect(port, (X2mbClientOption.CLIENT_OPTION_RECONNECT_MAX_COUNT, "2"), (X2mbClientOption.CLIENT_OPTION_RECONNECT_INTVAL, "50"));
            var disconnected = new ManualResetEvent(false);
            var discarded = new ManualResetEvent(false);
            var gaveUp = new ManualResetEvent(false);
            List<long> lost = null;
            client.OnDisConnect += () => disconnected.Set();
            client.OnDiscardPackets += packets => { lost = packets.Select(p => p.GetPackId()).ToList(); discarded.Set(); };
            client.OnEventHandler += id => { if (id == X2mbEventType.X2_EVENT_RECONNECT_OUT_OF_LIMIT) gaveUp.Set(); };
            try
            {
                client.X2mbSdkInit();
                client.X2mbSdkSetEventCallback();
                Assert.Equal(0, client.X2mbSdkConnect());
                // The test accepts the connection so that the request below is in flight on a live
                // socket before the peer goes away.
                var peer = listener.AcceptSocket();
                Assert.Equal(0, client.X2mbSdkSendMsgAsync(Request(client, 0, 5, "never answered")));
                // Stopping the listener before closing the peer leaves nothing to accept the
                // reconnect attempts, so they run out.
                listener.Stop();
                peer.Close();

                TestFiles.AssertSet(disconnected, "OnDisConnect");
                TestFiles.AssertSet(discarded, "OnDiscardPackets");
                // Only request 5 was outstanding, so OnDiscardPackets lists exactly its id.
                Assert.Equal(new[] { 5L }, lost);
                TestFiles.AssertSet(gaveUp, "reconnect out of limit");
                Assert.Equal(X2mbSdkConnectionStatus.CONN_STATUS_DISCONNETED, client.X2mbSdkGetConnectionStatus());
            }
            finally
            {
                client.Dispose();
            }
        }
    }
}
