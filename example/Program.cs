// Example: a market request, then X2 requests and publishes over K1 TCP and over the native SDK,
// all against the gateway named in K1TCP.ini beside the program.
using System;
using System.IO;
using System.Text;
using System.Threading;
using JALROZO.K1TCP;

internal static class Program
{
    private static int Main()
    {
        var market = K1MarketClient.GetInstance();
        // The handlers are attached before the first request so that errors and info raised during
        // it are printed.
        Watch(market, "market");
        // .Result blocks until the task ends. A null result is reported as no response and fails
        // the run.
        var res = market.RequestAsync(new K1MarketRequest { Method = "quote", Params = Encoding.UTF8.GetBytes("IF2412") }).Result;
        Console.WriteLine(res == null ? "market: no response" : $"market response: ErrorNo={res.ErrorNo} Result={Encoding.UTF8.GetString(res.ResponseResult)}");

        var tcp = K1X2Client.GetInstance();
        Watch(tcp, "x2 tcp");
        var tcpPush = new ManualResetEvent(false);
        // The handler is registered before StartClient so that a push arriving as soon as the
        // client runs still sets the event.
        tcp.OnSubGateway += (c, msg) => { Print("x2 tcp push", msg); tcpPush.Set(); };
        tcp.StartClient();
        bool tcpOk = Exchange("x2 tcp", req => tcp.RequestAsync(req).Result, tcpPush);

        var sdk = new K1X2SdkClient(new ServerConfig { ConfigFullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "K1TCP.ini") });
        Watch(sdk, "x2 sdk");
        var sdkPush = new ManualResetEvent(false);
        sdk.OnSubGateway += (c, msg) => { Print("x2 sdk push", msg); sdkPush.Set(); };
        sdk.StartClient();
        bool sdkOk = Exchange("x2 sdk", req => sdk.RequestAsync(req).Result, sdkPush);
        sdk.TryPingServerItems();
        foreach (var item in sdk.GetServerItems())
        {
            Console.WriteLine($"server {item.Index} {item.ServerName} {item.IP}:{item.Port} default={item.IsDefault} state={item.State}");
        }
        sdk.Dispose();
        // The exit code is 0 only if the market call answered and both Exchange runs passed, and 1
        // otherwise.
        return res != null && tcpOk && sdkOk ? 0 : 1;
    }

    private static void Watch(K1TcpClient client, string name)
    {
        client.K1TcpError += error => Console.WriteLine($"[{name} error] {error}");
        client.K1TcpException += ex => Console.WriteLine($"[{name} exception] {ex.Message}");
        client.K1TcpInfo += info => Console.WriteLine($"[{name} info] {info}");
    }

    /// <summary>Sends a request and a publish; true when both are answered and the push arrives.</summary>
    private static bool Exchange(string name, Func<K1X2Msg, K1X2Msg> request, WaitHandle pushed)
    {
        bool ok = true;
        // Each pass builds a fresh message, so the two sends share no state; only the pack type
        // and the text payload differ.
        foreach (int packType in new[] { K1Util.X2_PACKET_REQUEST, K1Util.X2_PACKET_PUBLISH })
        {
            var req = K1X2Msg.MakeRequestMsg();
            req.PackType = packType;
            req.DestUrl = "quotes/IF2412";
            req.Service = "quote";
            req.PackData = Encoding.UTF8.GetBytes(packType == K1Util.X2_PACKET_REQUEST ? "last price?" : "last=3950.2");
            // PackLen has to match the data: in CodecTests, a message with PackData but PackLen 0
            // comes back with no data.
            req.PackLen = req.PackData.Length;
            var answer = request(req);
            // A missing answer fails the run, but the loop goes on, so the publish is still sent.
            if (answer == null)
            {
                Console.WriteLine($"{name} answer: none");
                ok = false;
            }
            else
            {
                Print($"{name} answer", answer);
            }
        }
        // The event is manual-reset, so a push that came during either send is still seen here.
        // After 5000 ms without one, the exchange fails even if both answers came.
        if (!pushed.WaitOne(5000))
        {
            Console.WriteLine($"{name} push: none");
            return false;
        }
        return ok;
    }

    private static void Print(string what, K1X2Msg msg)
    {
        Console.WriteLine($"{what}: PackType={msg.PackType} DestUrl={msg.DestUrl} Service={msg.Service} Data={Encoding.UTF8.GetString(msg.PackData ?? new byte[0])}");
    }
}
