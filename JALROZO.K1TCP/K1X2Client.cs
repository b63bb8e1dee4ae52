/*
 * A client for the X2 message protocol over the K1TCP base client. It matches replies to requests
 * by sequence number and hands published messages to subscribers on its own background thread.
 * Incoming packets reach OnIncomingPacketHandle: an answer is matched against the callbacks in
 * requestInvokeMap, and a publish is queued on handlingQueue with handlingEventSlim signalled. The
 * HandlingMsg thread started by the constructor drains that queue in batches into toHandlings and
 * raises OnSubGateway for each message. Settings come from the ServerConfig passed in or, when it
 * names an INI file, from that file through GetConfig.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JALROZO.K1TCP
{
    public class K1X2Client : K1TcpClient
    {
        /// <summary>
        /// Static, so sequence numbers are shared by every instance in the process;
        /// Interlocked.Increment makes the first one 1.
        /// </summary>
        private static int _sequence;

        /// <summary>
        /// Created lazily by GetInstance under instanceLock; the constructors stay public, so other
        /// instances can still exist alongside it.
        /// </summary>
        private static K1X2Client instance = null;
        private static readonly object instanceLock = new object();

        /// <summary>
        /// Maps a boxed int sequence to a (request, callback, state) tuple, and is always read or
        /// changed under lockRequestInvokeMap.
        /// </summary>
        private readonly Hashtable requestInvokeMap = new Hashtable();
        private object lockRequestInvokeMap = new object();

        private readonly int maxHandling;
        /// <summary>
        /// Reusable batch buffer, sized to BatchCount, filled and read only by the HandlingMsg
        /// thread; slots past the current count still hold tuples from earlier batches.
        /// </summary>
        private readonly System.Tuple<K1X2Client, K1X2Msg>[] toHandlings;

        /// <summary>
        /// Not readonly because DequeueHandlingData swaps in a new queue to drop a backlog.
        /// </summary>
        private ConcurrentQueue<System.Tuple<K1X2Client, K1X2Msg>> handlingQueue = new ConcurrentQueue<System.Tuple<K1X2Client, K1X2Msg>>();
        /// <summary>
        /// Set by every EnqueueHandlingData and reset by the worker in WaitHandling before it
        /// blocks.
        /// </summary>
        private readonly ManualResetEventSlim handlingEventSlim = new ManualResetEventSlim(false);
        private readonly int minHandlingWaitTime = 0;

        public event DOnSubGateway OnSubGateway;

        /// <summary>
        /// Reads K1TCP.ini from the application base directory, as K1MarketClient() does.
        /// </summary>
        public K1X2Client() :
            this(K1TCPHelper.GetConfig("SERVER"))
        {
        }

        private string serverConfigFullPath;

        public K1X2Client(ServerConfig serverConfig) :
            base(serverConfig.BatchCount, serverConfig.MaxUnhandle, serverConfig.MinWaitTime)
        {
            //获取服务器列表配置
            serverConfig=GetServerConfig(serverConfig);
            // Sized from the resolved config, so values read from an INI file win here, while the
            // base constructor above received the values of the argument.
            toHandlings = new System.Tuple<K1X2Client, K1X2Msg>[serverConfig.BatchCount];
            this.maxHandling = serverConfig.MaxUnhandle;
            this.minHandlingWaitTime = serverConfig.MinWaitTime;
            //异步请求超时时间，毫秒
            this.AsyncReqTimeout = serverConfig.AsyncTimeout;
            //同步请求超时时间，毫秒
            this.ReqTimeout = serverConfig.SyncTimeout;
            // The virtual handlers are subscribed here, so a subclass that overrides them changes
            // what these events do.
            this.OnConnect += OnConnectHandle;
            this.OnDisconnect += OnDisconnectHandle;
            this.OnIncomingPacket += OnIncomingPacketHandle;
            this.OnError += OnErrorHandle;
            SetTcpClientName("K1X2");
            this.ServerCfg = serverConfig;
            // A background thread, so it does not keep the process alive; it loops for the life of
            // the process.
            var thdHandling = new System.Threading.Thread(HandlingMsg);
            thdHandling.IsBackground = true;
            thdHandling.Start();
        }

        /// <summary>
        /// Returns the argument unchanged when ConfigFullPath is blank. Otherwise the file must
        /// exist and end in .ini, compared case-insensitively; either failure is reported through
        /// HandleError and then thrown, which aborts construction.
        /// </summary>
        private ServerConfig GetServerConfig(ServerConfig serverConfig)
        {
            if (!string.IsNullOrWhiteSpace(serverConfig.ConfigFullPath))
            {
                var file = new System.IO.FileInfo(serverConfig.ConfigFullPath);
                if (!file.Exists)
                {
                    HandleError(serverConfig.ConfigFullPath + " 文件未找到");
                    throw new System.IO.FileNotFoundException(serverConfig.ConfigFullPath);
                }
                if (file.Extension.ToLower() != ".ini")
                {
                    HandleError(serverConfig.ConfigFullPath + " 只支持INI文件");
                    throw new System.InvalidOperationException(serverConfig.ConfigFullPath);
                }

                // Stored before GetConfig runs, because GetConfig reads every value from this
                // path.
                serverConfigFullPath = serverConfig.ConfigFullPath;
                return GetConfig();
            }
            return serverConfig;
        }

        private const string SYSTEMSECTION = "SYSTEM";

        /// <summary>
        /// Builds a new ServerConfig from the INI file. The server section is keyed by serverName,
        /// and SYSTEM supplies the shared settings with the defaults shown. If any parse fails, the
        /// outer catch logs it and returns the partly filled result: fields after the failing one
        /// keep whatever a new ServerConfig holds.
        /// </summary>
        protected override ServerConfig GetConfig()
        {
            var result = new ServerConfig();
            result.ConfigFullPath = serverConfigFullPath;
            try
            {
                result.HostNum = int.Parse(K1IniHelper.Read(serverName, "ServerNum", "1", serverConfigFullPath));
                result.LastNum = int.Parse(K1IniHelper.Read(serverName, "LastNum", "1", serverConfigFullPath));
                // A missing IP or Port for LastNum is only logged, so the rest of the file is still
                // read.
                try
                {
                    result.Ip = K1IniHelper.Read(serverName, string.Format("IP{0}", result.LastNum), null, serverConfigFullPath);
                    result.Port = int.Parse(K1IniHelper.Read(serverName, string.Format("Port{0}", result.LastNum), null, serverConfigFullPath));
                }
                catch (Exception ex)
                {
                    HandleError(ex);
                }
                result.AsyncTimeout = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "AsyncTimeout", "30000", serverConfigFullPath));
                result.SyncTimeout = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "SyncTimeout", "30000", serverConfigFullPath));
                result.BatchCount = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "BatchCount", "5000", serverConfigFullPath));
                // Defaults to int.MaxValue, which DequeueHandlingData treats as never dropping
                // queued messages.
                result.MaxUnhandle = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "MaxUnhandle", string.Format("{0}", int.MaxValue), serverConfigFullPath));
                result.MinWaitTime = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "MinWaitTime", "0", serverConfigFullPath));
                // Convert.ToBoolean accepts "true" or "false" in any case; other text throws and
                // ends the read through the outer catch.
                result.EnableHeartbeat = Convert.ToBoolean(K1IniHelper.Read(SYSTEMSECTION, "EnableHeartbeat", "true", serverConfigFullPath));
                result.HeartbeatWaitTime = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "HeartbeatWaitTime", "2000", serverConfigFullPath));
                result.EnableReConnect = Convert.ToBoolean(K1IniHelper.Read(SYSTEMSECTION, "EnableReConnect", "true", serverConfigFullPath));
                result.ReconnWaitTime = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "ReconnWaitTime", "2000", serverConfigFullPath));
                result.MaxReConnTimes = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "MaxReConnTimes", "10", serverConfigFullPath));
                result.EncryptType = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "EncryptType", "0", serverConfigFullPath));
                // The integer is cast straight to SwitchStrategy with no range check.
                result.Strategy = (SwitchStrategy)int.Parse(K1IniHelper.Read(SYSTEMSECTION, "Strategy", "0", serverConfigFullPath));
                result.SwitchTime = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "SwitchTime", "3000", serverConfigFullPath));
                result.ReConnectFailSwitchTime = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "ReConnectFailSwitchTime", "3000", serverConfigFullPath));
                result.ConnTimeOut = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "ConnTimeOut", "5000", serverConfigFullPath));

                result.HostAddress = new System.Collections.Generic.List<ServerItem>();
                // Hosts are numbered from 1 to HostNum. A host missing IP or Port is skipped, so
                // the list can be shorter than HostNum. With HostNum 3, LastNum 2 and no Port3,
                // the list holds hosts 1 and 2, with host 2 marked IsDefault.
                for (int i = 1; i <= result.HostNum; i++)
                {
                    string ip = K1IniHelper.Read(serverName, string.Format("IP{0}", i), null, serverConfigFullPath);
                    string port = K1IniHelper.Read(serverName, string.Format("Port{0}", i), null, serverConfigFullPath);
                    string remark = K1IniHelper.Read(serverName, string.Format("ServerName{0}", i), null, serverConfigFullPath);
                    if (null != ip && null != port)
                    {
                        ServerItem item = new ServerItem();
                        item.IP = ip;
                        item.Port = int.Parse(port);
                        item.ServerName = remark;
                        item.IsDefault = (i == result.LastNum);
                        item.State = "连接中..";
                        result.HostAddress.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
            return result;
        }

        /// <summary>
        /// Uses the parameterless constructor, so the shared instance is built from the SERVER
        /// configuration.
        /// </summary>
        public static K1X2Client GetInstance()
        {
            lock (instanceLock)
            {
                if (instance == null)
                {
                    instance = new K1X2Client();
                }

                return instance;
            }
        }

        /// <summary>
        /// Only delegates to the base Start; without this call no connection is made.
        /// </summary>
        public void StartClient()
        {
            Start();
        }



        /// <summary>
        /// A null request returns null and nothing is sent. Otherwise the request gets a fresh
        /// sequence, is converted to a base message and is awaited through the base RequestAsync
        /// with AsyncReqTimeout. The reply is converted back only when its protocol is X2; any
        /// other reply, or none, gives null. This overload never touches requestInvokeMap.
        /// </summary>
        public async Task<K1X2Msg> RequestAsync(K1X2Msg req)
        {
            if(req==null)
            {
                return null;
            }

            //发送请求
            req.Sequence = GenSequence();
            var data = K1X2Msg.K1X2MsgToK1BaseMsg(req);
            var resp = await RequestAsync(data, AsyncReqTimeout);
            if (resp != null && K1Util.PROTOCAL_K1_X2 == resp.Protocal)
            {
                return K1X2Msg.K1BaseMsgToK1X2Msg(resp);
            }
            return null;
        }

        /// <summary>
        /// Blocks the caller for up to ReqTimeout milliseconds. The reply is delivered through a
        /// callback that OnIncomingPacketHandle invokes on its own thread, which sets response and
        /// releases waitEvent.
        /// </summary>
        [Obsolete("建议使用RequestAsync代替")]
        public K1X2Msg RequestSync(K1X2Msg req)
        {
            K1X2Msg response = null;
            int seq = GenSequence();
            req.Sequence = seq;
            var waitEvent = new ManualResetEvent(false);
            lock (lockRequestInvokeMap)
            {
                // The callback is registered before Send, so a reply arriving at once still finds
                // its entry.
                requestInvokeMap.Add(seq, new Tuple<K1X2Msg, X2AsyncCallback, object>(req, delegate (K1X2Msg res1, K1X2Msg req1, object obj1)
                {
                    response = res1;
                    waitEvent.Set();
                }, null));
            }
            var data = K1X2Msg.K1X2MsgToK1BaseMsg(req);
            // The base message carries the same sequence, so the answer can be matched back to
            // this entry.
            data.Sequence = seq;
            Send(data);

            // On timeout the error is reported and null is returned. Either way the entry is then
            // removed, so a late reply is ignored, and the wait handle is released.
            if (!waitEvent.WaitOne(ReqTimeout))
            {
                HandleError(string.Format("K1TCP.K1X2Client.RequestSync 同步请求应答超时(超时时间:{0}毫秒)", ReqTimeout));
            }
            lock (lockRequestInvokeMap)
            {
                requestInvokeMap.Remove(seq);
            }
            waitEvent.Dispose();

            return response;
        }

        /// <summary>
        /// Returns the sequence right after sending. The callback runs once, when the matching
        /// answer arrives, with the response, the original request and obj. No timeout applies
        /// here: the entry stays in the map until an answer with that sequence is received.
        /// </summary>
        [Obsolete("此方法存在性能问题，建议使用RequestAsync代替")]
        public int RequestAsync(K1X2Msg req, X2AsyncCallback x2AsyncCB, object obj = null)
        {
            int seq = GenSequence();
            req.Sequence = seq;
            lock (lockRequestInvokeMap)
            {
                requestInvokeMap.Add(seq, new Tuple<K1X2Msg, X2AsyncCallback, object>(req, x2AsyncCB, obj));
            }
            var data = K1X2Msg.K1X2MsgToK1BaseMsg(req);
            Send(data);
            return seq;
        }

        private int GenSequence()
        {
            return System.Threading.Interlocked.Increment(ref _sequence);
        }

        public virtual void OnConnectHandle(K1TcpClient tcpClient)
        {
            K1TcpLoggerFactory.Logger.LogInfo("K1X2Client连接成功");
        }
        public delegate void DOnSubGateway(K1TcpClient tcpClient, K1X2Msg res);

        public virtual void OnDisconnectHandle(K1TcpClient tcpClient)
        {
            K1TcpLoggerFactory.Logger.LogError("K1X2Client连接已断开");
        }

        /// <summary>
        /// Packets of any other protocol, and X2 packets other than answers and publishes, are
        /// ignored.
        /// </summary>
        public virtual void OnIncomingPacketHandle(K1BaseMsg packet)
        {
            if (K1Util.PROTOCAL_K1_X2 == packet.Protocal)
            {
                var x2Msg = K1X2Msg.K1BaseMsgToK1X2Msg(packet);
                int seq = x2Msg.Sequence;
                if (K1Util.X2_PACKET_ANSWER == x2Msg.PackType)
                {
                    //同步请求的Response
                    Tuple<K1X2Msg, X2AsyncCallback, object> tup = null;
                    // Lookup and removal happen together under the lock, so a reply is delivered
                    // at most once. The callback then runs outside the lock. An answer with no
                    // entry, such as one arriving after RequestSync gave up, is dropped.
                    lock (lockRequestInvokeMap)
                    {
                        if (requestInvokeMap.Contains(seq))
                        {
                            tup = (Tuple<K1X2Msg, X2AsyncCallback, object>)requestInvokeMap[seq];
                            requestInvokeMap.Remove(seq);
                        }
                    }
                    if (tup != null && tup.Item2 != null)
                    {
                        tup.Item2.Invoke(x2Msg, tup.Item1, tup.Item3);
                    }
                }
                else if (K1Util.X2_PACKET_PUBLISH == x2Msg.PackType)
                {
                    // Publishes are not handled on this thread; they are queued for HandlingMsg.
                    EnqueueHandlingData(System.Tuple.Create(this, x2Msg));
                }
            }
        }

        private void HandlingMsg()
        {
            HandleInfo("start HandlingMsg thread...");
            while (true)
            {
                try
                {
                    // Returns how many slots of toHandlings were filled this round; zero means the
                    // queue was empty.
                    int count = DequeueHandlingData();
                    if (count <= 0)
                    {
                        WaitHandling();
                        continue;
                    }

                    // With no subscriber, the dequeued batch is simply discarded.
                    if (null != OnSubGateway)
                    {
                        // Only the first count slots belong to this batch. A listener's exception is
                        // logged, and the rest of the batch is still handed on.
                        foreach (var tup in toHandlings.Take(count))
                        {
                            try
                            {
                                OnSubGateway.Invoke(tup.Item1, tup.Item2);
                            }
                            catch (Exception ex)
                            {
                                HandleError(ex);
                            }
                        }
                    }

                    // A short pause after each batch before the next dequeue.
                    Thread.Sleep(1);
                }
                catch
                {
                    // The pause keeps a failure that repeats from spinning the CPU.
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Blocks the worker until work arrives. The emptiness check is repeated after Reset: an
        /// enqueue between the first check and Reset would have its Set wiped out, and the recheck
        /// catches the item it left. With minHandlingWaitTime above zero, the sleep lets more
        /// messages gather before the next batch.
        /// </summary>
        private void WaitHandling()
        {
            if (!this.handlingQueue.IsEmpty)
            {
                return;
            }
            if (this.handlingEventSlim.IsSet)
            {
                this.handlingEventSlim.Reset();
            }
            if (!this.handlingQueue.IsEmpty)
            {
                return;
            }
            if (this.minHandlingWaitTime > 0)
            {
                System.Threading.Thread.Sleep(this.minHandlingWaitTime);
            }
            if (!this.handlingQueue.IsEmpty)
            {
                return;
            }
            if (!this.handlingEventSlim.IsSet)
            {
                // Released by the next EnqueueHandlingData.
                this.handlingEventSlim.Wait();
            }
        }


        /// <summary>
        /// Null tuples are ignored. The item is enqueued before Set, so a woken worker finds it.
        /// </summary>
        public void EnqueueHandlingData(System.Tuple<K1X2Client, K1X2Msg> tup)
        {
            if (tup == null)
            {
                return;
            }

            this.handlingQueue.Enqueue(tup);
            this.handlingEventSlim.Set();
        }

        /// <summary>
        /// Fills toHandlings from the queue and returns the count taken; with 5000 slots and 3
        /// messages queued it returns 3.
        /// </summary>
        private int DequeueHandlingData()
        {
            for (int i = 0; i < this.toHandlings.Length; i++)
            {
                Tuple<K1X2Client, K1X2Msg> cur;
                if (!this.handlingQueue.TryDequeue(out cur))
                {
                    return i;
                }
                this.toHandlings[i] = cur;
            }
            // The overflow check runs only after a full batch. If more than maxHandling messages
            // are still waiting, the whole backlog is dropped by replacing the queue. With
            // MaxUnhandle 10000 and 12000 left after taking a batch of 5000, all 12000 are dropped
            // and reported.
            if (this.maxHandling != int.MaxValue && !this.handlingQueue.IsEmpty && this.handlingQueue.Count > this.maxHandling)
            {
                int dropped = this.handlingQueue.Count;
                this.handlingQueue = new ConcurrentQueue<System.Tuple<K1X2Client, K1X2Msg>>();
                try
                {
                    // HandleOverFlow is guarded so a failing overflow report only logs and never
                    // stops the batch that was already dequeued.
                    HandleOverFlow(string.Format("DequeueHandlingData data is overflow(丢弃挤压数据):{0}", dropped));
                }
                catch (Exception ex)
                {
                    K1TcpLoggerFactory.Logger.LogError(ex.ToString());
                }
            }
            return this.toHandlings.Length;
        }

        /// <summary>
        /// Only logs; subclasses can override it to react to socket errors.
        /// </summary>
        public virtual void OnErrorHandle(K1TcpClient tcpClient, K1SocketException ex)
        {
            K1TcpLoggerFactory.Logger.LogError("K1X2Client连接已断开");
        }
    }
}
