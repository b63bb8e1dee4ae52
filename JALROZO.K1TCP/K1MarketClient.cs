/*
 * A K1TcpClient for the market server that tags each request with a process-wide increasing
 * sequence. MarketRequestAsync and the blocking MarketRequestSync store a request, callback and
 * state in requestInvokeMap under that sequence. OnIncomingPacketHandle turns each PB-protocol
 * packet into a K1MarketResponse and invokes the stored callback. RequestAsync awaits the base
 * class's RequestAsync instead. StartClient can first ping every configured host, pick the one
 * with the lowest latency and write its number back to the ini file as LastNum.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using X2mbsdkSharp;

namespace JALROZO.K1TCP
{
    /// <summary>
    /// 行情TCP客户端
    /// </summary> 
    public class K1MarketClient : K1TcpClient
    {
        /// <summary>
        /// 消息序列号
        /// </summary>
        private static int _sequence;
        /// <summary>
        /// Lazy singleton, created under instanceLock so that concurrent first calls share one client.
        /// </summary>
        private static K1MarketClient instance = null;
        private static readonly object instanceLock = new object();
        private X2mbsdkSharp.X2MBClient client;
        /// <summary>
        /// Maps sequence to (request, callback, state). Callback entries stay, as further data may
        /// come with their sequence; a sync request removes its own entry once it returns.
        /// </summary>
        private readonly Hashtable requestInvokeMap = new Hashtable();

        /// <summary>
        /// Taken around every Add and Remove on requestInvokeMap; the lookup in
        /// OnIncomingPacketHandle does not take it.
        /// </summary>
        private object lockRequestInvokeMap = new object();

        /// <summary>
        /// Unlike the other constructor, this one calls K1TcpClientStart and not GetConfig. The
        /// timeouts are read from ServerCfg only after that call.
        /// </summary>
        public K1MarketClient() : base()
        {
            OnConnect += OnConnectHandle;
            OnDisconnect += OnDisconnectHandle;
            OnIncomingPacket += OnIncomingPacketHandle;
            OnError += OnErrorHandle;
            //基础
            SetTcpClientName("行情");

            // SetOptimalConnection writes LastNum back to the ini file under this section name.
            serverName = "MARKET_SERVER";
            K1TcpClientStart();
            AsyncReqTimeout = ServerCfg.AsyncTimeout;
            ReqTimeout = ServerCfg.SyncTimeout;

            // Used by Ping when StartClient selects the optimal host.
            client = new X2MBClient();

        }

        public K1MarketClient(ServerConfig serverConfig) : base()
        {
            OnConnect += OnConnectHandle;
            OnDisconnect += OnDisconnectHandle;
            OnIncomingPacket += OnIncomingPacketHandle;
            OnError += OnErrorHandle;
            //基础
            SetTcpClientName("行情");

            // Only the file-name part of ConfigFullPath is stored; e.g. a path ending in K1TCP.ini
            // stores K1TCP.ini.
            ConfigFileName = new System.IO.FileInfo(serverConfig.ConfigFullPath).Name;
            //加载配置
            serverName = "MARKET_SERVER";
            // ServerCfg must be loaded here because the timeouts on the next lines are read from
            // it.
            ServerCfg = GetConfig();
            AsyncReqTimeout = ServerCfg.AsyncTimeout;
            ReqTimeout = ServerCfg.SyncTimeout;

            // This X2MBClient is used by Ping.
            client = new X2MBClient();
        }

        /// <summary>
        /// Rebuilds ServerCfg.HostAddress from the ini file, pinging each host in order. Example:
        /// ServerNum 3, LastNum 1 and latencies 0, 40, 25 make host 1 unreachable and host 3
        /// fastest. optimalIndex becomes 2, LastNum becomes 3, Ip and Port switch to host 3, and
        /// LastNum=3 is written back. Any exception, such as a non-numeric entry, goes to
        /// HandleError and leaves the list as built so far.
        /// </summary>
        private void SetOptimalConnection()
        {
            try
            {
                int hostNum = int.Parse(K1IniHelper.Read(ServerName, "ServerNum", "1", ServerCfg.ConfigFullPath));//配置HOST个数
                int lastNum = int.Parse(K1IniHelper.Read(ServerName, "LastNum", "1", ServerCfg.ConfigFullPath));//上次可用编号
                int optimalIndex = -1;
                int minLatency = int.MaxValue;
                ServerCfg.HostAddress = new List<ServerItem>();
                for (int i = 0; i < hostNum; i++)
                {
                    string ip = K1IniHelper.Read(ServerName, $"IP{i + 1}", "", ServerCfg.ConfigFullPath);//IP
                    int port = int.Parse(K1IniHelper.Read(ServerName, $"Port{i + 1}", "8000", ServerCfg.ConfigFullPath));//端口
                    int latency = Ping(ip, port);

                    // A latency of 0 or less counts as a failed ping and is never chosen. Ties
                    // keep the earlier host because the comparison is strict.
                    if (latency > 0)
                    {
                        if (minLatency > latency)
                        {
                            optimalIndex = i;
                            minLatency = latency;
                        }
                    }

                    ServerItem item = new ServerItem
                    {
                        IP = ip,
                        Port = port,
                        Latecy = latency
                    };
                    // Marks the host used last, which stays default unless a faster reachable host
                    // is found.
                    if (i + 1 == lastNum)
                    {
                        item.IsDefault = true;
                    }

                    item.Index = i + 1;
                    item.Latecy = latency;

                    ServerCfg.HostAddress.Add(item);
                }
                // If every ping fails, optimalIndex stays -1 and nothing is changed, Ip and Port
                // included.
                if (lastNum != optimalIndex + 1)
                {
                    if (optimalIndex > -1)
                    {
                        ServerCfg.HostAddress.ForEach(item => item.IsDefault = false);
                        ServerCfg.LastNum = optimalIndex + 1;
                        ServerCfg.Ip = ServerCfg.HostAddress[optimalIndex].IP;
                        ServerCfg.Port = ServerCfg.HostAddress[optimalIndex].Port;
                        ServerCfg.HostAddress[optimalIndex].IsDefault = true;

                        //写入配置文件
                        K1IniHelper.Write(serverName, "LastNum", string.Format("{0}", ServerCfg.LastNum), ServerCfg.ConfigFullPath);
                    }
                }


                // The logged index is zero-based and is -1 when no host answered.
                HandleDebug($"Market自动选择最优链路成功{optimalIndex}");
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }

        /// <summary>
        /// Builds the instance with the parameterless constructor on first call; the ServerConfig
        /// constructor is never used for it.
        /// </summary>
        public static K1MarketClient GetInstance()
        {
            lock (instanceLock)
            {
                if (instance == null)
                {
                    instance = new K1MarketClient();
                }
                return instance;
            }
        }

        public void StartClient()
        {
            // Host selection runs before Start, so the Ip and Port it picks are already in
            // ServerCfg when Start runs.
            if (ServerCfg.EnableOptimal)
            {
                SetOptimalConnection();
            }

            Start();
        }


        /// <summary>
        /// 行情Request 老接口(异步)，通过回调返回应答
        /// </summary>
        /// <param name="req">请求</param>
        /// <param name="marketAsyncCB">回调函数</param>
        /// <param name="obj">回调时传回的对象</param>
        /// <returns>序列号</returns>
        [Obsolete("此方法存在性能问题，建议使用RequestAsync代替")]
        public int MarketRequestAsync(K1MarketRequest req, MarketAsyncCallback marketAsyncCB, object obj = null)
        {
            int newseq = GenSequence();

            req.Sequence = newseq;//此处对传过来的marketreq对象进行了更改
            // Added before Send so that an immediate reply already finds its callback.
            lock (lockRequestInvokeMap)
            {
                requestInvokeMap.Add(newseq, new Tuple<K1MarketRequest, MarketAsyncCallback, object>(req, marketAsyncCB, obj));
            }

            K1BaseMsg packet = K1MarketRequest.RequestToK1BaseMsg(req);

            Send(packet);

            return newseq;
        }

        public async Task<K1MarketResponse> RequestAsync(K1MarketRequest req)
        {
            // A null request returns null without sending. A reply with another protocol byte, or
            // a null result from the base call, also yields null.
            if (req == null)
            {
                return null;
            }
            int newseq = GenSequence();
            req.Sequence = newseq;

            var msg = K1MarketRequest.RequestToK1BaseMsg(req);

            // requestInvokeMap is not used on this path, so OnIncomingPacketHandle finds no entry
            // for this sequence.
            var resp = await base.RequestAsync(msg, AsyncReqTimeout);
            if (resp != null && K1Util.PROTOCAL_K1_PB == resp.Protocal)
            {
                return K1MarketResponse.K1BaseMsgToResponse(resp);
            }

            return null;
        }

        [Obsolete("建议使用RequestAsync代替")]
        public K1MarketResponse MarketRequestSync(K1MarketRequest req)
        {
            K1MarketResponse objResponse = null;
            int newseq = GenSequence();
            req.Sequence = newseq;

            // The callback stores the response and sets this event, waking the caller blocked
            // below.
            ManualResetEvent waitEvent = new ManualResetEvent(false);
            lock (lockRequestInvokeMap)
            {
                requestInvokeMap.Add(newseq, new Tuple<K1MarketRequest, MarketAsyncCallback, object>(req, (res, req1, obj1) =>
                {
                    objResponse = res;
                    waitEvent.Set();
                }, null));
            }


            K1BaseMsg packet = K1MarketRequest.RequestToK1BaseMsg(req);
            Send(packet);

            // On timeout the error is reported and null is returned. Either way the entry is then
            // removed, so a late reply is ignored, and the wait handle is released.
            if (waitEvent.WaitOne(ReqTimeout) == false)
            {//等待应答 s超时
                HandleError($"K1TCP.K1MarketClient.MarketRequestSync 同步请求应答超时(超时时间:{ReqTimeout}毫秒)");
            }
            lock (lockRequestInvokeMap)
            {
                requestInvokeMap.Remove(newseq);
            }
            waitEvent.Dispose();

            return objResponse;
        }

        /// <summary>
        /// _sequence is static, so Interlocked.Increment gives each call a distinct value across
        /// threads and instances; the first value is 1.
        /// </summary>
        private int GenSequence()
        {
            return Interlocked.Increment(ref _sequence);
        }

        public virtual void OnConnectHandle(K1TcpClient tcpClient)
        {
            //记录连接状态
            K1TcpLoggerFactory.Logger.LogInfo("K1MarketClient连接成功");
        }

        public virtual void OnDisconnectHandle(K1TcpClient tcpClient)
        {
            //记录连接状态
            K1TcpLoggerFactory.Logger.LogError("K1MarketClient连接已断开");
        }

        /// <summary>
        /// Packets with another protocol byte are ignored. A PB packet with no entry for its
        /// sequence is converted and then dropped.
        /// </summary>
        public virtual void OnIncomingPacketHandle(K1BaseMsg packet)
        {
            //处理响应和推送数据
            if (K1Util.PROTOCAL_K1_PB == packet.Protocal)//行情数据直接传出，不用判定flag
            {
                K1MarketResponse res = K1MarketResponse.K1BaseMsgToResponse(packet);
                int seq = res.Sequence;
                if (requestInvokeMap.Contains(seq))
                {
                    Tuple<K1MarketRequest, MarketAsyncCallback, object> tuple = (Tuple<K1MarketRequest, MarketAsyncCallback, object>)requestInvokeMap[seq];
                    if (tuple.Item2 != null)
                    {
                        // The callback runs synchronously inside this handler.
                        tuple.Item2(res, tuple.Item1, tuple.Item3);
                    }
                }
            }
        }

        public virtual void OnErrorHandle(K1TcpClient tcpClient, K1SocketException ex)
        {
            K1TcpLoggerFactory.Logger.LogError("K1MarketClient连接已断开");
        }


        /// <summary>
        /// Returns the value the X2MBClient ping writes into latency; a nonzero result code has its
        /// error text logged.
        /// </summary>
        public int Ping(string ip, int port)
        {
            int latency = 0;
            HandleDebugByX2mbSdk("K1X2MarketClient Begin X2mbSdkPing");
            var ret = client.X2mbSdkPing(ip, port, ref latency);
            HandleDebugByX2mbSdk("K1X2MarketClient End X2mbSdkPing");
            if (ret != 0)
            {
                HandleDebugByX2mbSdk("K1X2MarketClient Begin X2mbSdkGetErrorInfo");
                var err = client.X2mbSdkGetErrorInfo(ret);
                HandleDebugByX2mbSdk("K1X2MarketClient End X2mbSdkGetErrorInfo");
                HandleInfo($"K1X2MarketClient X2Sdk Ping has error .[" + err + "]");
            }
            // latency stays 0 on failure, which SetOptimalConnection reads as unreachable.
            return latency;
        }
    }
}
