/*
 * Wraps a native X2MBClient behind the K1TcpClient base. It builds a ServerConfig either from the
 * caller or from an INI file, pushes that configuration into the SDK as options, then initializes
 * and connects. SDK responses and pushes are converted to K1X2Msg and queued on a DataExecutor
 * that was given this instance as its IDataHandler; Handle then either completes a pending async
 * request held in a MemoryCache keyed by sequence, or raises OnIncomingPacket. The default handler
 * for that event hands answers to callbacks in requestInvokeMap and queues published messages for
 * a background thread that raises OnSubGateway. When the SDK reports that reconnects are
 * exhausted, a cancellation token is queued to switchExecutor, which pings the configured hosts
 * and may rebuild the SDK client on a new one. Host-list edits run under _lock and rewrite the
 * INI; callers construct the client and then call StartClient.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Collections;
using X2mbsdkSharp;

namespace JALROZO.K1TCP
{
    public class K1X2SdkClient : K1TcpClient, IDataHandler<K1X2Msg>
    {
        /// <summary>
        /// Replaced by ReConnectForChangeAddress and by AutoSwicthIpConnecting. Handlers are
        /// detached from the old instance before it is disposed, so it no longer reaches this
        /// object.
        /// </summary>
        private X2MBClient client;
        private bool disposedValue;
        public event DOnConnect OnConnect;
        public event DOnDisconnect OnDisconnect;
        public event OnIncomingK1X2Packet OnIncomingPacket;
        /// <summary>
        /// Raised from the HandlingMsg thread once for each published message, with this client as
        /// the first argument.
        /// </summary>
        public event K1X2Client.DOnSubGateway OnSubGateway;
        /// <summary>
        /// Consulted before an automatic switch; returning false skips connecting to the chosen
        /// host. With no subscriber, OnSwitchCallBack ends without switching at all.
        /// </summary>
        public event OnSwicthIpConnecting OnAutoSwicthIpConnecting;
        /// <summary>
        /// Raised from X2OnConnect only when the connection came from AutoSwicthIpConnecting, with
        /// ServerCfg.Ip and ServerCfg.Port as arguments.
        /// </summary>
        public event OnSwicthIpConnected OnAutoSwicthIpConnected;

        /// <summary>
        /// Raised with the item UpdateDefaultWithNum returns, which is non-null only when no host
        /// was default and the first host was promoted.
        /// </summary>
        public event OnDefaultServerItemChanged OnDefaultServerItemChanged;

        /// <summary>
        /// Serializes the three host-list editing methods, TryAddServerItem, TryRemoveServerItem
        /// and TryUpdateServerItem.
        /// </summary>
        private object _lock = new object();
        /// <summary>
        /// Static, so every instance in the process draws from one counter; GenSequence increments
        /// it atomically, so the first value handed out is 1.
        /// </summary>
        static int _sequence = 0;
        /// <summary>
        /// Set only when the configuration came from an INI file. While it is null,
        /// TrySetDefaultServerItemByIndex does not write LastNum back to disk.
        /// </summary>
        private string serverConfigFullPath;
        /// <summary>
        /// 请求应答映射
        /// </summary>
        readonly Hashtable requestInvokeMap = new Hashtable();
        private string tcpClientName = "交易";
        /// <summary>
        /// Maps a request's sequence, as a string, to the TaskCompletionSource awaiting its reply.
        /// Entries expire after the request timeout, which triggers CacheRemovedCallback.
        /// </summary>
        readonly MemoryCache cache = new MemoryCache(typeof(K1TcpClient).FullName);
        /// <summary>
        /// Receives converted SDK messages; since this instance is passed as its handler, batches
        /// come back through Handle.
        /// </summary>
        private readonly DataExecutor<K1X2Msg> dataExecutor;
        /// <summary>
        /// Copied from MaxUnhandle. The value int.MaxValue turns off backlog dropping in
        /// DequeueHandlingData.
        /// </summary>
        private readonly int maxHandling;
        /// <summary>
        /// 处理数据队列
        /// </summary>
        private ConcurrentQueue<Tuple<K1X2SdkClient, K1X2Msg>> handlingQueue = new ConcurrentQueue<Tuple<K1X2SdkClient, K1X2Msg>>();
        /// <summary>
        /// 最大处理数据数量
        /// </summary>
        private readonly Tuple<K1X2SdkClient, K1X2Msg>[] toHandlings;
        /// <summary>
        /// 处理数据信号
        /// </summary>
        private readonly ManualResetEventSlim handlingEventSlim = new ManualResetEventSlim(false);
        /// <summary>
        /// Milliseconds WaitHandling sleeps before blocking, so that more messages collect into one
        /// batch; 0 skips the sleep.
        /// </summary>
        private readonly int minHandlingWaitTime = 0;
        /// <summary>
        /// Runs OnSwitchCallBack for each token queued by OnCurrentReConnectOutLimit, and reports
        /// callback exceptions through OnExceptionCallBack.
        /// </summary>
        private readonly ThreadExecutor<CancellationToken> switchExecutor;

        /// <summary>
        /// INI section holding the tuning keys; the host list lives under serverName instead.
        /// </summary>
        private const string SYSTEMSECTION = "SYSTEM";
        /// <summary>
        /// 标记是否经过动态ip切换
        /// </summary>
        private ManualResetEventSlim _autoSwitchedRet = new ManualResetEventSlim(false);
        /// <summary>
        /// 取消动态切换IP的TOKEN
        /// </summary>
        private CancellationTokenSource _autoSwitchTokenSource = null;
        /// <summary>
        /// 初始化后校验是否成功
        /// </summary>
        bool _initIsSuccess = true;
        /// <summary>
        /// 判断是否可执行取IP动作
        /// </summary>
        private bool _canSwitchIp
        {
            // True only with a config, a strategy of Best or Polling, and at least one host.
            // Because && binds tighter than ||, the middle condition reads "strategy is neither
            // Best nor Polling". Reading the property also starts switchExecutor if it is stopped.
            get
            {
                if (ServerCfg == null
                    || ServerCfg.Strategy != SwitchStrategy.Best && ServerCfg.Strategy != SwitchStrategy.Polling
                    || ServerCfg.HostAddress == null || !ServerCfg.HostAddress.Any())
                {
                    return false;
                }
                else
                {
                    if (!switchExecutor.IsRunning)
                    {
                        switchExecutor.Start();
                    }
                    return true;
                }
            }
        }

        private int _switchIpInterval
        {
            // Returns 0, meaning automatic switching is off, when there is no config, reconnect is
            // disabled, or any of the three timing values is negative. Otherwise it returns
            // ReConnectFailSwitchTime (default 3000), which OnSwitchCallBack sleeps before
            // pinging. Like _canSwitchIp, reading it starts switchExecutor.
            get
            {
                //这个配置不可为空,本地连接可以为空
                if (ServerCfg == null || !ServerCfg.EnableReConnect || ServerCfg.MaxReConnTimes < 0
                    || ServerCfg.ReconnWaitTime < 0 || ServerCfg.ReConnectFailSwitchTime < 0)
                {
                    return 0;
                }
                else
                {
                    if (!switchExecutor.IsRunning)
                    {
                        switchExecutor.Start();
                    }
                    return ServerCfg.ReConnectFailSwitchTime;
                }
            }
        }

        #region 构造函数
        /// <summary>
        /// Sets defaults, runs the caller's action, then resolves the config, which can throw
        /// FileNotFoundException, InvalidOperationException or FormatException. Executors, buffers
        /// and timeouts are then built from that config, the handling thread is started and the SDK
        /// client is created. No connection is made here; StartClient does that.
        /// </summary>
        public K1X2SdkClient(ServerConfig serverConfig, Action<K1TcpClient> action = null)
        {
            // serverName is the INI section GetConfig reads the host list from.
            this.serverName = "SERVER";
            SetTcpClientName("K1X2");
            // Runs after the defaults are set and before any config is read, so the caller can
            // adjust the instance, for example its name, before the constructor uses it.
            action?.Invoke(this);
            // When ConfigFullPath is set, the caller's object is replaced entirely by one read
            // from that file.
            serverConfig = GetServerConfig(serverConfig);
            // Both executors share the batch size, backlog limit and minimum wait from the config.
            dataExecutor = new DataExecutor<K1X2Msg>(this, serverConfig.BatchCount, serverConfig.MaxUnhandle, serverConfig.MinWaitTime);
            switchExecutor = new ThreadExecutor<CancellationToken>(OnSwitchCallBack, OnExceptionCallBack, serverConfig.BatchCount, serverConfig.MaxUnhandle, serverConfig.MinWaitTime);
            // Reused buffer for HandlingMsg. Its length, BatchCount, caps how many published
            // messages one pass dispatches.
            this.toHandlings = new Tuple<K1X2SdkClient, K1X2Msg>[serverConfig.BatchCount];
            this.maxHandling = serverConfig.MaxUnhandle;
            this.minHandlingWaitTime = serverConfig.MinWaitTime;
            this.AsyncReqTimeout = serverConfig.AsyncTimeout;
            this.ReqTimeout = serverConfig.SyncTimeout;
            // Subscribed first, so every packet Handle cannot match to an async request reaches
            // this routing before any handler a caller adds later.
            OnIncomingPacket += OnIncomingPacketHandle;
            // ServerCfg must be set before anything reads _canSwitchIp or _switchIpInterval, since
            // both read it.
            this.ServerCfg = serverConfig;

            // The thread runs HandlingMsg's endless loop. As a background thread it does not keep
            // the process alive.
            Thread thread = new Thread(HandlingMsg);
            thread.IsBackground = true;
            thread.Start();
            // If the native DLL cannot be loaded, the error is reported through
            // RaiseOnImportDllFailed instead of being thrown.
            CreateX2MBClient();
        }
        /// <summary>
        /// A blank ConfigFullPath returns the passed config unchanged. Otherwise the file must
        /// exist and have an .ini extension; the extension is lowercased first, so ".INI" also
        /// passes. Each failure is logged and then thrown.
        /// </summary>
        private ServerConfig GetServerConfig(ServerConfig serverConfig)
        {
            if (!string.IsNullOrWhiteSpace(serverConfig.ConfigFullPath))
            {
                FileInfo fi = new FileInfo(serverConfig.ConfigFullPath);
                if (!fi.Exists)
                {
                    HandleError(serverConfig.ConfigFullPath + " 文件未找到");
                    throw new FileNotFoundException(serverConfig.ConfigFullPath);
                }

                if (fi.Extension.ToLower() != ".ini")
                {
                    HandleError(serverConfig.ConfigFullPath + " 只支持INI文件");
                    throw new InvalidOperationException(serverConfig.ConfigFullPath);
                }

                // Stored before GetConfig runs, because every read in GetConfig uses this path.
                serverConfigFullPath = serverConfig.ConfigFullPath;
                return GetConfig();
            }
            else
            {
                return serverConfig;
            }
        }
        /// <summary>
        /// Builds a fresh ServerConfig from the INI, reading host selection from the serverName
        /// section and tuning from SYSTEM, each with a default. ReadSection rewraps a
        /// FormatException with the key name and lets it escape, so a malformed number or boolean
        /// aborts construction. Ip, Port and the host list are the exceptions, because their reads
        /// sit inside try/catch blocks that only log.
        /// </summary>
        protected override ServerConfig GetConfig()
        {
            ServerConfig config = new ServerConfig();
            config.ConfigFullPath = serverConfigFullPath;

            string ip;
            string port;
            string remark;

            // ServerNum defaults to "1" and is stored as HostNum, the upper bound of the host loop
            // further down.
            ReadSection("HostNum", () => config.HostNum = int.Parse(K1IniHelper.Read(serverName, "ServerNum", "1", serverConfigFullPath)));
            ReadSection("LastNum", () => config.LastNum = int.Parse(K1IniHelper.Read(serverName, "LastNum", "1", serverConfigFullPath)));
            try
            {
                // Entries are chosen by LastNum; for example, LastNum 2 reads IP2 and Port2. A
                // missing Port passes null to int.Parse, which throws ArgumentNullException rather
                // than FormatException; the catch below logs it.
                ReadSection("Ip", () => config.Ip = K1IniHelper.Read(serverName, $"IP{config.LastNum}", null, serverConfigFullPath));
                ReadSection("Port", () => config.Port = int.Parse(K1IniHelper.Read(serverName, $"Port{config.LastNum}", null, serverConfigFullPath)));
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
            ReadSection("AsyncTimeout", () => config.AsyncTimeout = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "AsyncTimeout", "30000", serverConfigFullPath)));
            ReadSection("SyncTimeout", () => config.SyncTimeout = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "SyncTimeout", "30000", serverConfigFullPath)));
            ReadSection("BatchCount", () => config.BatchCount = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "BatchCount", "5000", serverConfigFullPath)));
            // The default is int.MaxValue, which disables dropping in DequeueHandlingData.
            ReadSection("MaxUnhandle", () => config.MaxUnhandle = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "MaxUnhandle", $"{int.MaxValue}", serverConfigFullPath)));



            ReadSection("MinWaitTime", () => config.MinWaitTime = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "MinWaitTime", "0", serverConfigFullPath)));
            ReadSection("EnableHeartbeat", () => config.EnableHeartbeat = Convert.ToBoolean(K1IniHelper.Read(SYSTEMSECTION, "EnableHeartbeat", "true", serverConfigFullPath)));
            // Kept in milliseconds here. Connect divides it by 1000 with integer division, so 2000
            // becomes "2" and 1500 becomes "1".
            ReadSection("HeartbeatWaitTime", () => config.HeartbeatWaitTime = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "HeartbeatWaitTime", "2000", serverConfigFullPath)));
            ReadSection("EnableReConnect", () => config.EnableReConnect = Convert.ToBoolean(K1IniHelper.Read(SYSTEMSECTION, "EnableReConnect", "true", serverConfigFullPath)));
            // Values below 5000 are raised to 5000 and written back to the INI, so the file itself
            // is corrected on the next load.
            ReadSection("ReconnWaitTime", () =>
            {
                config.ReconnWaitTime = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "ReconnWaitTime", "5000", serverConfigFullPath));
                if (config.ReconnWaitTime < 5000)//最小改为5s
                {
                    HandleInfo($"K1X2SdkClient ReconnWaitTime Value is {config.ReconnWaitTime} ,Update to DefaultValue[5000]");
                    config.ReconnWaitTime = 5000;
                    K1IniHelper.Write(SYSTEMSECTION, "ReconnWaitTime", $"{config.ReconnWaitTime}", serverConfigFullPath);
                }
            });
            ReadSection("MaxReConnTimes", () => config.MaxReConnTimes = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "MaxReConnTimes", "10", serverConfigFullPath)));
            ReadSection("MaxSwitchTimes", () => config.MaxSwitchTimes = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "MaxSwitchTimes", "10", serverConfigFullPath)));
            ReadSection("EncryptType", () => config.EncryptType = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "EncryptType", "0", serverConfigFullPath)));
            // Only 0 to 2 is accepted. Any other value is replaced by 1, written back to the INI,
            // and then cast to SwitchStrategy.
            ReadSection("Strategy", () =>
            {
                var value = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "Strategy", "1", serverConfigFullPath));
                if (value < 0 || value > 2)
                {
                    HandleInfo($"K1X2SdkClient Strategy Value is {value} ,Update to DefaultValue[1]");
                    value = 1;
                    K1IniHelper.Write(SYSTEMSECTION, "Strategy", $"{value}", serverConfigFullPath);
                }
                config.Strategy = (SwitchStrategy)value;
            });
            ReadSection("SwitchTime", () => config.SwitchTime = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "SwitchTime", "3000", serverConfigFullPath)));
            ReadSection("ReConnectFailSwitchTime", () => config.ReConnectFailSwitchTime = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "ReConnectFailSwitchTime", "3000", serverConfigFullPath)));
            ReadSection("ConnTimeOut", () => config.ConnTimeOut = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "ConnTimeOut", "5000", serverConfigFullPath)));
            ReadSection("EnableTraceId", () => config.EnableTraceId = Convert.ToBoolean(K1IniHelper.Read(SYSTEMSECTION, "EnableTraceId", "false", serverConfigFullPath)));
            ReadSection("LogPath", () => config.LogPath = K1IniHelper.Read(SYSTEMSECTION, "LogPath", ".\\Local\\Log", serverConfigFullPath));
            ReadSection("LogLevel", () => config.LogLevel = K1IniHelper.Read(SYSTEMSECTION, "LogLevel", "INFO", serverConfigFullPath));
            // The certificate path is read only for EncryptType 3, the same condition Connect uses
            // before sending it to the SDK.
            if (config.EncryptType == 3)
            {
                ReadSection("CertFilePath", () => config.CertFilePath = K1IniHelper.Read(SYSTEMSECTION, "CertFilePath", ".\\Certs\\jalradex.lic", serverConfigFullPath));
            }
            // The key name comes from GetEnableOptimal() rather than a literal, while the section
            // is still SYSTEM.
            ReadSection("EnableOptimal", () => config.EnableOptimal = Convert.ToBoolean(K1IniHelper.Read(SYSTEMSECTION, GetEnableOptimal(), "false", serverConfigFullPath)));
            ReadSection("EnableAccessAuth", () => config.EnableAccessAuth = Convert.ToBoolean(K1IniHelper.Read(SYSTEMSECTION, "EnableAccessAuth", "false", serverConfigFullPath)));
            // A default of -1 means "not set". For this and the buffer, timeout and keep-alive
            // values below, Connect sends the SDK option only when the value is 0 or more.
            ReadSection("MaxLostHeartbeat", () => config.MaxLostHeartbeat = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "MaxLostHeartbeat", "-1", serverConfigFullPath)));
            ReadSection("SendBufferSize", () => config.SendBufferSize = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "SendBufferSize", "-1", serverConfigFullPath)));
            ReadSection("ReceiveBufferSize", () => config.ReceiveBufferSize = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "ReceiveBufferSize", "-1", serverConfigFullPath)));
            ReadSection("SendTimeout", () => config.SendTimeout = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "SendTimeout", "-1", serverConfigFullPath)));
            ReadSection("ReceiveTimeout", () => config.ReceiveTimeout = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "ReceiveTimeout", "-1", serverConfigFullPath)));
            ReadSection("EnableKeepLive", () => config.EnableKeepLive = Convert.ToBoolean(K1IniHelper.Read(SYSTEMSECTION, "EnableKeepLive", "false", serverConfigFullPath)));
            ReadSection("KeepLiveIdle", () => config.KeepLiveIdle = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "KeepLiveIdle", "-1", serverConfigFullPath)));
            ReadSection("KeepLiveInterval", () => config.KeepLiveInterval = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "KeepLiveInterval", "-1", serverConfigFullPath)));
            ReadSection("KeepLiveCount", () => config.KeepLiveCount = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "KeepLiveCount", "-1", serverConfigFullPath)));
            ReadSection("Compress", () => config.Compress = int.Parse(K1IniHelper.Read(SYSTEMSECTION, "Compress", "0", serverConfigFullPath)));

            // The access certificate path is read only when access authentication is enabled, the
            // same condition Connect checks.
            if (config.EnableAccessAuth)
            {
                ReadSection("AccessCertFilePath", () => config.AccessCertFilePath = K1IniHelper.Read(SYSTEMSECTION, "AccessCertFilePath", ".\\Certs\\jalradexAccess.pem", serverConfigFullPath));
            }

            // Reads IP{i}, Port{i} and ServerName{i} for i from 1 to HostNum. An entry missing IP
            // or Port is skipped, so Index can have gaps: HostNum 3 with no IP2 yields indices 1
            // and 3. A non-numeric port aborts the loop, keeping the entries added before it.
            try
            {
                config.HostAddress = new List<ServerItem>();
                for (int i = 1; i <= config.HostNum; i++)
                {
                    ip = K1IniHelper.Read(serverName, $"IP{i}", null, serverConfigFullPath);
                    port = K1IniHelper.Read(serverName, $"Port{i}", null, serverConfigFullPath);
                    remark = K1IniHelper.Read(serverName, $"ServerName{i}", null, serverConfigFullPath);
                    if (ip != null && port != null)
                    {
                        var serverItem = new ServerItem();
                        serverItem.IP = ip;
                        serverItem.Port = int.Parse(port);
                        serverItem.ServerName = remark;
                        // An entry is marked default only when its number equals LastNum. If
                        // LastNum points at a skipped entry, no host is marked default.
                        serverItem.IsDefault = i == config.LastNum;
                        serverItem.State = "连接中..";
                        serverItem.Index = i;
                        config.HostAddress.Add(serverItem);
                    }
                }
            }
            catch (Exception e)
            {
                HandleError(e);
            }
            return config;
        }
        /// <summary>
        /// 读取节点
        /// </summary>
        /// <param name="section"></param>
        /// <param name="action"></param>
        /// <exception cref="FormatException"></exception>
        private void ReadSection(string section, Action action)
        {
            // Only FormatException is rewrapped, with the key name as prefix. Other exceptions
            // pass through unchanged.
            try
            {
                action();
            }
            catch (FormatException e)
            {
                throw new FormatException(section + "节点读取异常," + e.Message);
            }
        }
        /// <summary>
        /// Creates the SDK object and subscribes the five callbacks. If construction throws
        /// DllNotFoundException, client keeps its previous value, which is null on the first call.
        /// </summary>
        private void CreateX2MBClient()
        {
            try
            {
                client = new X2MBClient();
                client.OnConnect += X2OnConnect;
                client.OnDisConnect += X2OnDisConnect;
                client.OnMsg += X2OnMsg;
                client.OnPush += X2OnPush;
                client.OnEventHandler += X2OnEventHandler;
            }
            catch (DllNotFoundException dllEx)
            {
                HandleError(dllEx);
                //X2mbsdk.dll 无法加载(Dll下移除后初始化时触发)
                RaiseOnImportDllFailed();
            }
        }
        /// <summary>
        /// Only the reconnect-out-of-limit event is acted on; every other SDK event is ignored.
        /// </summary>
        private void X2OnEventHandler(X2mbEventType eventId)
        {
            if (eventId == X2mbEventType.X2_EVENT_RECONNECT_OUT_OF_LIMIT)
            {
                OnCurrentReConnectOutLimit();
            }
        }
        /// <summary>
        /// Chooses among three outcomes. If the base flag already says reconnects are exhausted, it
        /// only logs. If switching is possible, it queues a new switch. Otherwise it raises the
        /// base out-of-limit event. Evaluating _canSwitchIp may also start switchExecutor.
        /// </summary>
        private void OnCurrentReConnectOutLimit()
        {
            if (IsReConnectOutOfLimit)
            {
                HandleInfo("K1X2SdkClient has ReConnectOutOfLimit.");
            }
            else if (_canSwitchIp)
            {
                // Cancels the token of any switch still waiting in OnSwitchCallBack, so only the
                // newest request proceeds, then creates a fresh source whose token is queued
                // below.
                CancelToken(true);
                HandleInfo("K1X2SdkClient has X2OnDisConnect then Contiune SwitchIp");
                var token = _autoSwitchTokenSource.Token;
                switchExecutor.Enqueue(token);
            }
            else
            {
                RaiseOnReConnectOutOfLimit();
            }
        }
        /// <summary>
        /// 处理客户端推送消息线程
        /// </summary>
        private void HandlingMsg()
        {
            // Consumer side of handlingQueue. EnqueueHandlingData, fed by OnIncomingPacketHandle,
            // is the producer.
            HandleInfo("K1X2SdkClient start HandlingMsg thread...");
            // Runs for the life of the process. An exception from a subscriber is logged and the
            // rest of the batch is still dispatched; any other failure is followed by a 100 ms
            // pause.
            while (true)
            {
                try
                {
                    // Copies up to BatchCount messages into toHandlings and returns how many slots
                    // are valid.
                    int count = DequeueHandlingData();
                    if (count <= 0)
                    {
                        WaitHandling();
                        continue;
                    }
                    // With no subscriber, the dequeued batch is discarded.
                    if (OnSubGateway != null)
                    {
                        // Only the first count slots belong to this pass; later slots may still
                        // hold tuples from an earlier, larger batch.
                        foreach (var item in toHandlings.Take(count))
                        {
                            try
                            {
                                OnSubGateway(item.Item1, item.Item2);
                            }
                            catch (Exception ex)
                            {
                                HandleError(ex);
                            }
                        }
                    }
                    // A 1 ms pause between batches, even when more data is waiting.
                    Thread.Sleep(1);
                }
                catch
                {
                    // Failures outside the per-item try, such as in dequeuing or waiting, are
                    // swallowed with a 100 ms back-off before the loop retries.
                    Thread.Sleep(100);
                }
            }
        }
        /// <summary>
        /// Blocks until EnqueueHandlingData signals, checking the queue again around each step so
        /// no item is missed. The event is reset only while the queue looks empty, and the queue is
        /// checked again afterwards. Because the producer enqueues before it sets the event, an
        /// item arriving after the reset sets the event again and Wait returns.
        /// </summary>
        private void WaitHandling()
        {
            if (!handlingQueue.IsEmpty)
            {
                return;
            }
            if (handlingEventSlim.IsSet)
            {
                handlingEventSlim.Reset();
            }
            if (!handlingQueue.IsEmpty)
            {
                return;
            }
            // Optional delay so that messages accumulate into a larger batch before the thread
            // sleeps on the event.
            if (minHandlingWaitTime > 0)
            {
                Thread.Sleep(minHandlingWaitTime);
            }
            if (!handlingQueue.IsEmpty)
            {
                return;
            }
            if (!handlingEventSlim.IsSet)
            {
                // Waits with no timeout; only EnqueueHandlingData sets the event.
                handlingEventSlim.Wait();
            }
        }
        /// <summary>
        /// 提交处理数据
        /// </summary>
        /// <param name="tup"></param>
        public void EnqueueHandlingData(Tuple<K1X2SdkClient, K1X2Msg> tup)
        {
            // Null tuples are ignored.
            if (tup == null)
            {
                return;
            }
            // The order matters: the item must be in the queue before Set, so a consumer woken by
            // the event always finds it.
            handlingQueue.Enqueue(tup);
            handlingEventSlim.Set();
        }
        /// <summary>
        /// 获取处理数据
        /// </summary>
        /// <returns></returns>
        private int DequeueHandlingData()
        {
            // Fills toHandlings from slot 0 and returns early with the count once the queue is
            // empty. Only after a completely full batch does it check the backlog.
            int i = 0;
            for (; i < toHandlings.Length; i++)
            {
                if (!handlingQueue.TryDequeue(out Tuple<K1X2SdkClient, K1X2Msg> data))
                {
                    return i;
                }
                toHandlings[i] = data;
            }
            // For example, with BatchCount 5000 and MaxUnhandle 10000, taking 5000 items and
            // finding 12000 still queued discards those 12000 and reports the count. The 5000
            // already taken are still dispatched.
            if (maxHandling != int.MaxValue && !handlingQueue.IsEmpty && handlingQueue.Count > maxHandling)
            {
                // 挤压数据丢弃
                var droppedCount = handlingQueue.Count;
                handlingQueue = new ConcurrentQueue<Tuple<K1X2SdkClient, K1X2Msg>>();
                HandleOverFlow($"K1X2SdkClient DequeueHandlingData data is overflow(丢弃挤压数据):{droppedCount}");
            }
            return toHandlings.Length;
        }
        /// <summary>
        /// Refuses to connect without ConnInfo, starts both executors if they are idle, then runs
        /// Connect. Connect logs its own failures, so a false result here just returns.
        /// </summary>
        private void StartConnect()
        {
            if (string.IsNullOrWhiteSpace(ConnInfo))
            {
                HandleError("K1X2SdkClient connect info is null!!!");
                return;
            }
            HandleInfo("K1X2SdkClient start tcp client begin:" + ConnInfo);
            if (!dataExecutor.IsRunning)
            {
                dataExecutor.Start();
            }
            if (!switchExecutor.IsRunning)
            {
                switchExecutor.Start();
            }
            if (!Connect())
            {
                return;
            }
            HandleInfo("K1X2SdkClient start tcp client succeed:" + ConnInfo);
        }

        /// <summary>
        /// 公共处理方法
        /// </summary>
        /// <param name="func">接口Func</param>
        /// <param name="errorMsgFormat">记录日志格式</param>
        private void HandleClientToErrorInfo(Func<int> func, string errorMsgFormat)
        {
            // Calls func exactly once. Return code 0 is logged as success; any other code is
            // translated by the SDK and logged at info level. Nothing is thrown, so Connect keeps
            // applying options after an earlier failure.
            int ret = func();

            if (ret == 0)
            {
                HandleInfo("K1X2SdkClient " + errorMsgFormat + " succeed");
            }

            else
            {
                HandleDebugByX2mbSdk("K1X2SdkClient Begin X2mbSdkGetErrorInfo");
                string error = client.X2mbSdkGetErrorInfo(ret);
                HandleDebugByX2mbSdk("K1X2SdkClient End X2mbSdkGetErrorInfo");
                HandleInfo(errorMsgFormat + " error :" + error);
            }
        }

        /// <summary>
        /// Returns false while the base out-of-limit flag is set, and true without reconnecting
        /// when the link is already established and userAvailable is true. Otherwise it asks the
        /// SDK to connect with the options already applied.
        /// </summary>
        public override bool ReConnect(string hostName = null, bool userAvailable = true)
        {
            if (IsReConnectOutOfLimit)
            {
                HandleDebug("K1X2SdkClient Begin ReConnect IsReConnectOutOfLimit is True");
                return false;
            }
            if (IsAvailable() && userAvailable)
            {
                return true;
            }
            HandleDebugByX2mbSdk("K1X2SdkClient Begin X2mbSdkConnect");
            var ret = client.X2mbSdkConnect();
            HandleDebugByX2mbSdk("K1X2SdkClient End X2mbSdkConnect");
            // The lambda returns the captured result, so X2mbSdkConnect is not called a second
            // time.
            HandleClientToErrorInfo(() => ret, $"X2Sdk X2mbSdkConnect");
            return ret == 0;
        }
        public override bool ReConnectForOutOfLimit(string hostName = null, bool userAvailable = true)
        {
            //断线重连超过上线后
            //1:重置当前的次数
            //2:设置可执行下述ReConnect方法
            IsReConnectOutOfLimit = false;
            return ReConnect(hostName, userAvailable);
        }
        /// <summary>
        /// 修改主机地址后,需要重新连接
        /// </summary>
        /// <param name="hostName"></param>
        public override bool ReConnectForChangeAddress(string hostName = null)
        {
            // The SDK client is rebuilt after ChangeIni because options reach the SDK only in
            // Connect. The handlers are detached before Dispose so the old instance stops reaching
            // this object.
            ChangeIni();
            if (client != null)
            {
                //重新创建
                client.OnConnect -= X2OnConnect;
                client.OnDisConnect -= X2OnDisConnect;
                client.OnMsg -= X2OnMsg;
                client.OnPush -= X2OnPush;
                client.OnEventHandler -= X2OnEventHandler;
                client.Dispose();
            }
            client = new X2MBClient();
            client.OnConnect += X2OnConnect;
            client.OnDisConnect += X2OnDisConnect;
            client.OnMsg += X2OnMsg;
            client.OnPush += X2OnPush;
            client.OnEventHandler += X2OnEventHandler;
            // Connect applies every option again to the new instance before connecting.
            return Connect();
        }
        /// <summary>
        /// Logs the SDK version, sets options in a fixed order, then calls X2mbSdkInit, registers
        /// the event callback and connects; every option is set before Init. Returns true only when
        /// X2mbSdkConnect returns 0. An exception marks initialization as failed, and RequestAsync
        /// and RequestSync then return null without sending.
        /// </summary>
        private bool Connect()
        {
            bool connectResult = false;
            try
            {
                var ver = client.GetX2mbSdkVersion();
                HandleInfo("K1X2SdkClient X2Sdk version:" + ver);
                // Reset to true first, so a successful retry clears an earlier failure; the Init
                // result below then decides the value.
                _initIsSuccess = true;

                HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_SERVER_HOST, Host), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_SERVER_HOST]");

                HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_SERVER_PORT, Port.ToString()), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_SERVER_PORT]");


                HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_COMM_ENCRYPT, $"{ServerCfg.EncryptType}"), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_COMM_ENCRYPT]");





                // A C# bool formats as "True" or "False"; ToLower turns it into "true" or "false"
                // for the SDK.
                HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_AUTO_RECONNECT, $"{ServerCfg.EnableReConnect}".ToLower()), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_AUTO_RECONNECT]");



                // Converts milliseconds to whole seconds. The log label names the option
                // differently from the enum value.
                HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_HEART_BEAT_INTVAL, $"{ServerCfg.HeartbeatWaitTime / 1000}".ToLower()), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_HEART_BEAT]");


                HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_RECONNECT_MAX_COUNT, $"{ServerCfg.MaxReConnTimes}".ToLower()), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_RECONNECT_COUNT]");


                HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_RECONNECT_INTVAL, $"{ServerCfg.ReconnWaitTime}".ToLower()), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_RECONNECT_INTVAL]");

                // A null log path or level is sent as an empty string, after lowercasing.
                HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_LOG_DIR, (ServerCfg.LogPath ?? "").ToLower()), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_LOG_DIR]");


                HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_LOG_LEVEL, (ServerCfg.LogLevel ?? "").ToLower()), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_LOG_LEVEL]");


                HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_ENABLE_TRACEID, $"{ServerCfg.EnableTraceId}".ToLower()), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_ENABLE_TRACEID]");


                // Only encryption type 3 sends a certificate file, matching the read in GetConfig.
                if (ServerCfg.EncryptType == 3)
                {
                    HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_COMM_CERT_FILE, ServerCfg.CertFilePath ?? ""), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_COMM_CERT_FILE]");
                }

                if (ServerCfg.EnableAccessAuth)
                {
                    HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_ACCESS_AUTH_EANBLE, $"{ServerCfg.EnableAccessAuth}".ToLower()), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_ACCESS_AUTH_EANBLE]");


                    // The access certificate path goes through CLIENT_OPTION_RESRVED_1 and is
                    // lowercased before being sent.
                    HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_RESRVED_1, (ServerCfg.AccessCertFilePath ?? "").ToLower()), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_RESRVED_1]");
                }

                // From here on, each negative value leaves its option unsent; -1 is the default
                // for all of them.
                if (ServerCfg.MaxLostHeartbeat >= 0)
                {

                    HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_MAX_LOST_HEART_BEAT, $"{ServerCfg.MaxLostHeartbeat}".ToLower()), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_MAX_LOST_HEART_BEAT]");

                }

                if (ServerCfg.SendBufferSize >= 0)
                {

                    HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_TCP_SENDBUF_SIZE, $"{ServerCfg.SendBufferSize}".ToLower()), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_TCP_SENDBUF_SIZE]");

                }

                if (ServerCfg.ReceiveBufferSize >= 0)
                {

                    HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_TCP_RECVBUF_SIZE, $"{ServerCfg.ReceiveBufferSize}".ToLower()), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_TCP_RECVBUF_SIZE]");

                }

                if (ServerCfg.SendTimeout >= 0)
                {

                    HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_TCP_SEND_TIMEOUT, $"{ServerCfg.SendTimeout}".ToLower()), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_TCP_SEND_TIMEOUT]");

                }

                if (ServerCfg.ReceiveTimeout >= 0)
                {

                    HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_TCP_RECV_TIMEOUT, $"{ServerCfg.ReceiveTimeout}".ToLower()), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_TCP_RECV_TIMEOUT]");

                }
                // The keep-alive switch is sent only when it is true; a false value is never
                // written to the SDK.
                if (ServerCfg.EnableKeepLive)
                {
                    HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_TCP_ENABLE_KEEPALIVE, $"{ServerCfg.EnableKeepLive}".ToLower()), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_TCP_ENABLE_KEEPALIVE]");
                }


                if (ServerCfg.KeepLiveIdle >= 0)
                {

                    HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_TCP_KEEPALIVE_IDLE, $"{ServerCfg.KeepLiveIdle}".ToLower()), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_TCP_KEEPALIVE_IDLE]");

                }

                if (ServerCfg.KeepLiveInterval >= 0)
                {

                    HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_TCP_KEEPALIVE_INTERVAL, $"{ServerCfg.KeepLiveInterval}".ToLower()), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_TCP_KEEPALIVE_INTERVAL]");

                }

                if (ServerCfg.KeepLiveCount >= 0)
                {

                    HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_TCP_KEEPALVE_COUNT, $"{ServerCfg.KeepLiveCount}".ToLower()), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_TCP_KEEPALVE_COUNT]");
                }

                HandleClientToErrorInfo(() => client.X2mbSdkSetOption(X2mbClientOption.CLIENT_OPTION_COMM_COMPRESS, $"{ServerCfg.Compress}".ToLower()), $"K1X2SdkClient X2Sdk X2SdkSetOption[CLIENT_OPTION_COMM_COMPRESS]");


                // The Init result is recorded in _initIsSuccess before HandleClientToErrorInfo
                // logs it.
                HandleClientToErrorInfo(() =>
                {
                    var initResult = client.X2mbSdkInit();
                    _initIsSuccess = initResult == 0;
                    return initResult;
                }, $"K1X2SdkClient X2Sdk X2SdkInit");

                HandleClientToErrorInfo(() => client.X2mbSdkSetEventCallback(), $"K1X2SdkClient X2Sdk X2mbSdkSetEventCallback");

                // Called directly, rather than inside the lambda, so the result can both be logged
                // and returned.
                var ret = client.X2mbSdkConnect();
                HandleClientToErrorInfo(() => ret, $"K1X2SdkClient X2Sdk X2mbSdkConnect");
                connectResult = ret == 0;
            }
            catch (Exception e1)
            {
                // Any exception while setting options or connecting blocks later requests through
                // _initIsSuccess.
                HandleError(e1);
                _initIsSuccess = false;
            }
            return connectResult;
        }
        /// <summary>
        /// Push messages go to dataExecutor through Enqueue, whereas X2OnMsg uses TryEnqueue and
        /// logs an overflow when it returns false. A null conversion is logged, and the debug trace
        /// still runs with null.
        /// </summary>
        private void X2OnPush(X2Message msg)
        {
            try
            {
                var k1X2Msg = Converter(msg);
                if (k1X2Msg != null)
                {
                    dataExecutor.Enqueue(k1X2Msg);
                }
                else
                {
                    HandleError("K1X2SdkClient X2OnPush K1X2Message is null");
                }
                HandleDebugByPush(k1X2Msg);
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }
        }
        /// <summary>
        /// SDK replies take this path. A message the executor refuses is logged with its header
        /// fields and is not delivered to Handle.
        /// </summary>
        private void X2OnMsg(X2Message msg)
        {
            try
            {
                var k1X2Msg = Converter(msg);
                if (k1X2Msg != null)
                {
                    if (!dataExecutor.TryEnqueue(k1X2Msg))
                    {
                        HandleOverFlow($"K1X2SdkClient OverFlow K1X2Msg MaxHandling:{maxHandling} [PackType:{k1X2Msg.PackType} DestUrl:{k1X2Msg.DestUrl} PackId:{k1X2Msg.Sequence} PackLen:{k1X2Msg.PackLen} ReturnCode:{k1X2Msg.ReturnCode} Protocol:{k1X2Msg.Protocol} Service:{k1X2Msg.Service} FnUrl:{k1X2Msg.FnUrl} Token:{k1X2Msg.Token} Reference:{k1X2Msg.Reference}]");
                    }
                }
                else
                {
                    HandleError("K1X2SdkClient X2OnMsg K1X2Message is null");
                }
                HandleDebugByResponse(k1X2Msg);
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }
        }

        /// <summary>
        /// Only notifies listeners. Reconnecting and switching are driven by the SDK event
        /// X2_EVENT_RECONNECT_OUT_OF_LIMIT, not by this callback.
        /// </summary>
        private void X2OnDisConnect()
        {
            try
            {
                if (OnDisconnect != null)
                {
                    OnDisconnect(this);
                }
                HandleInfo($"K1X2SdkClient has X2OnDisConnect IP:{Host} Port:{Port}");


            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }
        /// <summary>
        /// Cancels and disposes the current source and clears the field. The finally block creates
        /// a replacement when createNew is true, even if Cancel throws. Only
        /// ObjectDisposedException is swallowed; any other exception propagates once the finally
        /// block has run.
        /// </summary>
        private void CancelToken(bool createNew)
        {
            try
            {
                try
                {
                    if (_autoSwitchTokenSource != null)
                    {
                        _autoSwitchTokenSource.Cancel();
                        _autoSwitchTokenSource.Dispose();//连接上可以直接释放
                        _autoSwitchTokenSource = null;
                    }
                }
                catch (ObjectDisposedException)
                {
                    //ignore
                }
            }
            finally
            {
                if (createNew)
                {
                    // The new source is read by OnCurrentReConnectOutLimit right after this
                    // returns.
                    _autoSwitchTokenSource = new CancellationTokenSource();
                }
            }
        }
        /// <summary>
        /// Raises OnConnect, then cancels any pending switch without creating a new token source.
        /// When _autoSwitchedRet shows the connection came from AutoSwicthIpConnecting, it also
        /// notifies OnAutoSwicthIpConnected subscribers and clears the flag. After this,
        /// _autoSwitchTokenSource is null until the next out-of-limit event.
        /// </summary>
        private void X2OnConnect()
        {
            try
            {
                if (OnConnect != null)
                {
                    OnConnect(this);
                }
                HandleInfo($"K1X2SdkClient has X2OnConnect IP:{Host} Port:{Port}");
                //cancel token，连接上可以直接释放
                CancelToken(false);
                //通知客户端连接完成
                HandleInfo($"K1X2SdkClient has OnAutoSwicthIpConnected IP:{Host} Port:{Port}");
                // The flag separates a switch-driven connection from an ordinary one, so
                // subscribers are notified only once for each switch.
                if (_autoSwitchedRet.IsSet)
                {
                    // BeginInvoke runs subscribers without blocking the SDK callback thread; it
                    // takes one target at a time.
                    foreach (var handler in OnAutoSwicthIpConnected?.GetInvocationList() ?? new Delegate[0])
                    {
                        ((OnSwicthIpConnected)handler).BeginInvoke(ServerCfg.Ip, ServerCfg.Port, null, null);
                    }
                    _autoSwitchedRet.Reset();
                }

            }
            catch (OperationCanceledException)
            {
                //ignore
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }
        /// <summary>
        /// Runs on switchExecutor for each queued token. If switching is disabled it does nothing;
        /// otherwise it sleeps the interval, checks for cancellation, then tries to pick a host.
        /// </summary>
        private void OnSwitchCallBack(CancellationToken token)
        {
            try
            {
                //切换间隔
                if (_switchIpInterval != 0)
                {
                    // During this sleep, a newer out-of-limit event or a successful reconnect can
                    // cancel the token, and the check below then abandons the switch.
                    Thread.Sleep(_switchIpInterval);
                    if (token.IsCancellationRequested)
                    {
                        HandleInfo($"K1X2SdkClient Custom Client can not AutoSwicthIpConnect, because of token IsCancellationRequested");
                        return;
                    }

                    HandleInfo($"K1X2SdkClient has OnSwitchCallBack (开始动态切换IP)");
                    string ip = null; int port = 0;
                    // The counter starts at 0 and gives up only when it exceeds MaxSwitchTimes, so
                    // up to MaxSwitchTimes + 1 attempts run. With the defaults of 10 and a
                    // SwitchTime of 3000, all pings failing means 11 attempts and about 33 s of
                    // sleeps before out-of-limit is raised.
                    for (int i = 0; ; i++)
                    {
                        if (i > ServerCfg.MaxSwitchTimes)
                        {
                            RaiseOnReConnectOutOfLimit();
                            break;
                        }
                        // A cancelled token ends the loop without raising out-of-limit.
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }
                        // TrySwitchIp fills ip and port only when some host answered the ping.
                        if (TrySwitchIp(ref ip, ref port))//切换IP处理
                        {
                            if (OnAutoSwicthIpConnecting != null)
                            {
                                if (OnAutoSwicthIpConnecting(ip, port))
                                {
                                    if (token.IsCancellationRequested)
                                    {
                                        HandleInfo($"K1X2SdkClient Custom Client can not AutoSwicthIpConnect, because of token IsCancellationRequested");
                                        break;
                                    }
                                    // Cleared here; AutoSwicthIpConnecting sets it again before
                                    // connecting.
                                    _autoSwitchedRet.Reset();
                                    AutoSwicthIpConnecting(ip, port);
                                }
                                else
                                {
                                    HandleInfo($"K1X2SdkClient Custom Client can not AutoSwicthIpConnect");
                                }
                            }
                            // The loop ends after the first host that answered the ping, whatever
                            // the subscriber answered or Connect returned.
                            break;
                        }
                        else
                        {
                            HandleInfo($"K1X2SdkClient has TrySwitchIp Fail (动态切换IP第一次轮询失败)");
                            // A negative SwitchTime is clamped to 0, so failed attempts then run
                            // back to back.
                            Thread.Sleep(Math.Max(0, ServerCfg.SwitchTime));
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }
        /// <summary>
        /// Rebuilds the SDK client from scratch: it detaches and disposes the old one, creates a
        /// new one, points ServerCfg at the chosen host, and calls DisConnect on the new instance.
        /// It then sets _autoSwitchedRet and connects; Connect sends Host and Port to the SDK.
        /// </summary>
        private void AutoSwicthIpConnecting(string ip, int port)
        {
            //重新创建
            client.OnConnect -= X2OnConnect;
            client.OnDisConnect -= X2OnDisConnect;
            client.OnMsg -= X2OnMsg;
            client.OnPush -= X2OnPush;
            client.OnEventHandler -= X2OnEventHandler;
            client.Dispose();
            CreateX2MBClient();
            ServerCfg.Ip = ip;
            ServerCfg.Port = port;
            DisConnect();
            //标记重连切换
            _autoSwitchedRet.Set();
            if (Connect())
            {
                HandleInfo($"K1X2SdkClient AutoSwicthIp Connect Success.[Ip:{ip} Port:{port}]");
            }
            else
            {
                HandleInfo($"K1X2SdkClient AutoSwicthIp Connect Fail.[Ip:{ip} Port:{port}]");
            }
        }
        /// <summary>
        /// 动态自动切换IP 规则(服务端有节点异常,会从异常节点开始切换,客户端则从默认节点开始切换)
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        private bool TrySwitchIp(ref string ip, ref int port)
        {
            // Polling scans HostAddress from index 0 and takes the first host whose ping returns 0
            // with a positive latency. Best pings every host and keeps the lowest positive
            // latency, and ties keep the earlier host. For example, latencies 40, 0 and 25 select
            // the third host.
            bool result = false;
            if (ServerCfg.Strategy == SwitchStrategy.Polling)
            {
                #region  轮询 第一个最优节点

                int latency = 0;
                for (int i = 0; i < ServerCfg.HostAddress.Count; i++)
                {
                    // In the Polling branch, ip and port are overwritten for each valid entry even
                    // when its ping fails. On a false result they hold the last host tried, and
                    // OnSwitchCallBack ignores them.
                    if (TryGetIpPortInfo(ServerCfg.HostAddress[i], ref ip, ref port))
                    {
                        latency = 0;
                        HandleDebugByX2mbSdk("K1X2SdkClient Begin X2mbSdkPing");
                        // A latency of 0 counts as failure even when the SDK returns 0.
                        if (client.X2mbSdkPing(ip, port, ref latency) == 0 && latency > 0)
                        {
                            HandleDebugByX2mbSdk("K1X2SdkClient End X2mbSdkPing");
                            result = true;
                            break;
                        }
                    }
                }
                #endregion
            }
            else if (ServerCfg.Strategy == SwitchStrategy.Best)
            {
                #region  最优 
                int bestLatency = int.MaxValue;
                for (int i = 0; i < ServerCfg.HostAddress.Count; i++)
                {
                    string tmpIp = null;
                    int tmpPort = 0;
                    if (TryGetIpPortInfo(ServerCfg.HostAddress[i], ref tmpIp, ref tmpPort))
                    {
                        int latency = 0;
                        HandleDebugByX2mbSdk("K1X2SdkClient Begin X2mbSdkPing");
                        // Hosts that fail, report zero latency, or are not faster than the current
                        // best leave ip and port as they were.
                        if (client.X2mbSdkPing(tmpIp, tmpPort, ref latency) == 0 && latency > 0 && latency < bestLatency)
                        {
                            HandleDebugByX2mbSdk("K1X2SdkClient End X2mbSdkPing");
                            result = true;
                            bestLatency = latency;
                            ip = tmpIp;
                            port = tmpPort;
                        }
                    }
                }
                #endregion
            }
            else
            {
                // Any strategy other than Polling or Best logs an error and returns false.
                HandleError($"K1X2SdkClient TrySwitchIp Parameter is Invalid .[Strategy{ServerCfg.Strategy}]");
            }
            return result;
        }
        /// <summary>
        /// Requires a non-blank IP and a port above 0; it writes ip and port only in that case.
        /// </summary>
        private bool TryGetIpPortInfo(ServerItem address, ref string ip, ref int port)
        {
            bool result = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(address.IP) && address.Port > 0)
                {
                    ip = address.IP;
                    port = address.Port;
                    result = true;
                }
                else
                {
                    HandleInfo($"K1X2SdkClient TryGetIpPortInfo Address is null");
                }
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
            return result;

        }
        /// <summary>
        /// Exceptions thrown by OnSwitchCallBack on switchExecutor are only logged.
        /// </summary>
        private void OnExceptionCallBack(Exception ex)
        {
            HandleError(ex);
        }
        /// <summary>
        /// Assigns a new sequence, registers a TaskCompletionSource in the cache with an absolute
        /// expiry timeout milliseconds from now, then converts and sends. A send error yields a
        /// task that is already completed with null. Otherwise the task completes in Handle when
        /// the reply arrives, or with null from CacheRemovedCallback when the entry expires.
        /// </summary>
        private Task<K1X2Msg> RequestSdkAsync(K1X2Msg req, int timeout = 10000)
        {
            if (req == null)
            {
                return null;
            }
            req.Sequence = GenSequence();
            HandleDebugByRequestAsync(req, timeout);
            var cacheItemPolicy = new CacheItemPolicy { AbsoluteExpiration = DateTime.Now.AddMilliseconds(timeout), RemovedCallback = CacheRemovedCallback };
            var tcs = new TaskCompletionSource<K1X2Msg>();
            // Registered before sending, so a fast reply reaching Handle finds the entry.
            cache.Set(req.Sequence.ToString(), tcs, cacheItemPolicy);

            var asyncReq = Converter(req);
            HandleDebugByX2mbSdk("K1X2SdkClient Begin X2mbSdkSendMsgAsync");
            var result = client.X2mbSdkSendMsgAsync(asyncReq);
            HandleDebugByX2mbSdk("K1X2SdkClient End X2mbSdkSendMsgAsync");
            // The converted SDK message is released as soon as the send call returns, whatever the
            // result.
            client.ReleaseMessage(asyncReq);
            if (result != 0)
            {
                HandleDebugByX2mbSdk("K1X2SdkClient Begin X2mbSdkGetErrorInfo");
                var error = client.X2mbSdkGetErrorInfo(result);
                HandleDebugByX2mbSdk("K1X2SdkClient End X2mbSdkGetErrorInfo");
                HandleInfo("K1X2SdkClient X2Sdk RequestAsync has error.[" + error + "]");
                return Task.FromResult<K1X2Msg>(null);
            }
            return tcs.Task;
        }
        /// <summary>
        /// Removals with any reason other than Expired are ignored. Handle's own Remove therefore
        /// does not overwrite a reply with null. On expiry the awaiting caller receives null.
        /// </summary>
        private void CacheRemovedCallback(CacheEntryRemovedArguments arguments)
        {
            if (arguments.RemovedReason != CacheEntryRemovedReason.Expired)
            {
                return;
            }
            var tcs = arguments.CacheItem.Value as TaskCompletionSource<K1X2Msg>;
            if (tcs == null)
            {
                HandleError("K1X2SdkClient CacheRemovedCallback CacheItem.Value as TaskCompletionSource<K1BaseMsg> is null");
                return;
            }
            tcs.TrySetResult(null);
            HandleError($"K1X2SdkClient CacheRemovedCallback 异步请求应答超时(超时时间:{AsyncReqTimeout}毫秒)");
        }

        /// <summary>
        /// Interlocked.Increment wraps from int.MaxValue to int.MinValue instead of throwing.
        /// </summary>
        private int GenSequence()
        {
            return Interlocked.Increment(ref _sequence);
        }
        /// <summary>
        /// Copies each non-null field onto a fresh SDK message; scalars such as PackId, Protocol,
        /// ReturnCode and PackType are always set. An exception is logged and the partly built
        /// message, or null, is returned. The caller releases the result through ReleaseMessage.
        /// </summary>
        private X2Message Converter(K1X2Msg k1X2Msg)
        {
            X2Message message = null;
            try
            {
                if (k1X2Msg != null)
                {
                    message = client.CreateEmptyMessage();

                    // DestUrl => Topic
                    if (k1X2Msg.DestUrl != null)
                    {
                        message.SetTopic(k1X2Msg.DestUrl);
                    }
                    // PackId => Sequence
                    message.SetPackId(k1X2Msg.Sequence);
                    //设置数据
                    if (k1X2Msg.PackData != null)
                    {
                        message.SetPackData(k1X2Msg.PackData);
                    }

                    if (k1X2Msg.FnUrl != null)
                    {
                        message.SetFnUrl(k1X2Msg.FnUrl);
                    }
                    message.SetProtocol(k1X2Msg.Protocol);
                    if (k1X2Msg.Reference != null)
                    {
                        // Reference is encoded with the base class Encoding, and the reverse
                        // converter decodes with the same property.
                        message.SetRefValue(k1X2Msg.Reference, Encoding);
                    }
                    message.SetReturnCode(k1X2Msg.ReturnCode);
                    if (k1X2Msg.Service != null)
                    {
                        //Service
                        message.SetService(k1X2Msg.Service);
                    }
                    message.SetPackType(k1X2Msg.PackType);
                    if (k1X2Msg.Token != null)
                    {
                        message.SetToken(k1X2Msg.Token);
                    }
                }
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }

            return message;
        }
        /// <summary>
        /// Null in gives null out. PackData is fetched only when PackLen is positive, so an empty
        /// packet leaves it null. The 64-bit PackId, if wider, is cast to int.
        /// </summary>
        private K1X2Msg Converter(X2Message x2Message)
        {
            K1X2Msg k1X2Msg = null;
            if (x2Message != null)
            {
                k1X2Msg = new K1X2Msg();
                k1X2Msg.DestUrl = x2Message.GetTopic();
                k1X2Msg.Sequence = (int)x2Message.GetPackId();
                k1X2Msg.PackLen = x2Message.GetPackLen();
                if (k1X2Msg.PackLen > 0)
                {
                    k1X2Msg.PackData = x2Message.GetPackData();
                }

                k1X2Msg.FnUrl = x2Message.GetFnUrl();
                k1X2Msg.Protocol = x2Message.GetProtocol();
                k1X2Msg.Reference = x2Message.GetRefValue(Encoding);
                k1X2Msg.ReturnCode = x2Message.GetReturnCode();
                k1X2Msg.Service = x2Message.GetService();
                k1X2Msg.PackType = x2Message.GetPackType();
                k1X2Msg.Token = x2Message.GetToken();
            }
            return k1X2Msg;
        }



        /// <summary>
        /// 根据ServerCfg.LastNum重新设置IsDefault
        /// </summary>
        private ServerItem UpdateDefaultWithNum()
        {
            // Brings ServerCfg back in line with HostAddress after an edit. An empty list sets
            // HostNum and LastNum to 0. If no host is default, the first is promoted and returned,
            // which is the only non-null result. Every host is then renumbered from 1, and
            // LastNum, Ip and Port follow the first default. For example, with 3 hosts and the
            // second default, HostNum is 3 and LastNum is 2.
            ServerItem item = null;
            if (!ServerCfg.HostAddress.Any())
            {
                ServerCfg.HostNum = 0;
                ServerCfg.LastNum = 0;
                return item;
            }
            if (!ServerCfg.HostAddress.Any(p => p.IsDefault))
            {
                ServerCfg.HostAddress[0].IsDefault = true;
                item = ServerCfg.HostAddress[0];
            }
            for (var i = 0; i < ServerCfg.HostAddress.Count; i++)
            {
                ServerCfg.HostAddress[i].Index = i + 1;
            }
            // FindIndex picks the first default, so when several hosts are marked default the
            // earliest one wins.
            var lastNum = ServerCfg.HostAddress.FindIndex(p => p.IsDefault);
            ServerCfg.HostNum = ServerCfg.HostAddress.Count;
            ServerCfg.LastNum = lastNum + 1;
            ServerCfg.Ip = ServerCfg.HostAddress[lastNum].IP;
            ServerCfg.Port = ServerCfg.HostAddress[lastNum].Port;
            return item;
        }
        /// <summary>
        /// Pings every host, stores each latency on its entry, and tracks the lowest positive one.
        /// When that host is not the current default, TrySetDefaultServerItemByIndex makes it the
        /// default, converting the 0-based index to its 1-based number.
        /// </summary>
        private void SetOptimalConnectionByHostAddress()
        {
            try
            {

                if (ServerCfg.HostAddress != null && ServerCfg.HostAddress.Any())
                {
                    var bestIndex = -1;

                    int bestLatency = int.MaxValue;

                    for (int i = 0; i < ServerCfg.HostAddress.Count; i++)
                    {
                        int latency = Ping(ServerCfg.HostAddress[i].IP, ServerCfg.HostAddress[i].Port);
                        if (latency > 0 && bestLatency > latency)
                        {
                            bestIndex = i;
                            bestLatency = latency;
                        }
                        ServerCfg.HostAddress[i].Latecy = latency;
                    }
                    var oldIndex = ServerCfg.HostAddress.FindIndex(p => p.IsDefault);
                    // If no host answered, bestIndex stays -1 and the default is kept.
                    if (bestIndex > -1 && oldIndex != bestIndex)
                    {
                        TrySetDefaultServerItemByIndex(bestIndex + 1);
                    }
                    // bestIndex is logged 0-based, and is -1 when no host answered.
                    HandleDebug($"K1X2SdkClient 交易自动选择最优链路成功{bestIndex}");
                }
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }
        #endregion

        #region 公共方法 Private
        /// <summary>
        /// Public entry point after construction. When EnableOptimal is set, the fastest host is
        /// chosen before connecting, so the first connection already targets it.
        /// </summary>
        public void StartClient()
        {
            if (ServerCfg.EnableOptimal)
            {
                SetOptimalConnectionByHostAddress();
            }
            StartConnect();
        }
        /// <summary>
        /// 断开连接
        /// 注意:需要禁用[EnableReConnect]的功能,否则会一直重连
        /// </summary>
        public override void DisConnect()
        {
            // Does nothing while no SDK client exists.
            client?.X2mbSdkDisConnect();
        }

        /// <summary>
        /// Sets each host's State to its latency text or to the failure text. Returns true whenever
        /// the list is non-empty, even when every ping failed.
        /// </summary>
        public bool TryPingServerItems()
        {
            bool result = false;
            try
            {
                if (ServerCfg.HostAddress != null && ServerCfg.HostAddress.Any())
                {

                    foreach (var serverItem in ServerCfg.HostAddress)
                    {
                        // Only the out parameter is used; the returned message is discarded.
                        AddressPortState(serverItem.IP, serverItem.Port, out string state, true);
                        serverItem.State = state;
                    }
                    result = true;
                }
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
            return result;
        }
        /// <summary>
        /// serverNum is 1-based. The matching host becomes default, Ip, Port and LastNum follow it,
        /// and LastNum is persisted when an INI path is set. A number outside the list clears every
        /// IsDefault flag, leaves Ip and Port unchanged, and still returns true.
        /// </summary>
        public bool TrySetDefaultServerItemByIndex(int serverNum)
        {
            bool result = false;
            try
            {
                if (ServerCfg.HostAddress != null && ServerCfg.HostAddress.Any())
                {
                    for (int i = 0; i < ServerCfg.HostAddress.Count; i++)
                    {
                        if (i + 1 == serverNum)
                        {
                            ServerCfg.HostAddress[i].IsDefault = true;
                            //进行IP和端口刷新
                            ServerCfg.Ip = ServerCfg.HostAddress[i].IP;
                            ServerCfg.Port = ServerCfg.HostAddress[i].Port;
                            ServerCfg.LastNum = serverNum;
                            // Only LastNum is persisted, when there is an INI. The rest of the host
                            // list in the INI is left as it is.
                            if (serverConfigFullPath != null)
                            {
                                K1IniHelper.Write(serverName, $"LastNum", $"{serverNum}", serverConfigFullPath);
                            }
                        }
                        else
                        {
                            ServerCfg.HostAddress[i].IsDefault = false;
                        }
                    }
                    result = true;
                }
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
            return result;
        }
        /// <summary>
        /// Rejects an item whose GetHashCode equals that of an existing entry. A default item first
        /// clears every other flag. After the add, the list is renumbered and optionally saved. The
        /// event is raised outside the lock, and only when a host was promoted. A null item ends in
        /// the catch and returns false.
        /// </summary>
        public bool TryAddServerItem(ServerItem item, bool isSave = true)
        {
            bool result = false;
            try
            {
                ServerItem serverItem = null;
                lock (_lock)
                {
                    if (!ServerCfg.HostAddress.Any(p => p.GetHashCode() == item.GetHashCode()))
                    {
                        //保证唯一性
                        if (item.IsDefault)
                        {
                            ServerCfg.HostAddress.ForEach(p => p.IsDefault = false);
                            // Assigned here and again by UpdateDefaultWithNum, which reads them
                            // from whichever host is default.
                            ServerCfg.Ip = item.IP;
                            ServerCfg.Port = item.Port;
                        }

                        ServerCfg.HostAddress.Add(item);
                        serverItem = UpdateDefaultWithNum();
                        if (isSave)
                        {
                            UpdateINI();
                        }
                        result = true;
                    }
                }
                RaiseDefaultServerItemChangedEvent(serverItem);
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
            return result;
        }
        /// <summary>
        /// Finds the entry by GetHashCode equality. If the removed host was the default,
        /// UpdateDefaultWithNum promotes the first remaining one and the event is raised.
        /// </summary>
        public bool TryRemoveServerItem(ServerItem item, bool isSave = true)
        {
            bool result = false;
            try
            {
                ServerItem serverItem = null;
                lock (_lock)
                {
                    var index = ServerCfg.HostAddress.FindIndex(p => p.GetHashCode() == item.GetHashCode());
                    if (index > -1)
                    {
                        ServerCfg.HostAddress.RemoveAt(index);
                        serverItem = UpdateDefaultWithNum();
                        if (isSave)
                        {
                            // Passes true so UpdateINI also clears the keys of the entry number
                            // the shorter list no longer uses.
                            UpdateINI(true);
                        }
                        result = true;
                    }
                }
                RaiseDefaultServerItemChangedEvent(serverItem);
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
            return result;
        }
        /// <summary>
        /// Matches by Index, the 1-based position UpdateDefaultWithNum assigns, and replaces the
        /// whole entry with the passed object.
        /// </summary>
        public bool TryUpdateServerItem(ServerItem item, bool isSave = true)
        {
            bool result = false;
            try
            {
                ServerItem serverItem = null;
                lock (_lock)
                {
                    var index = ServerCfg.HostAddress.FindIndex(p => p.Index == item.Index);
                    if (index > -1)
                    {
                        // If the replaced host or the incoming item is the default, all flags are
                        // cleared and the incoming item's IsDefault decides. If that is false,
                        // UpdateDefaultWithNum promotes the first host.
                        if (ServerCfg.HostAddress[index].IsDefault || item.IsDefault)
                        {
                            for (int i = 0; i < ServerCfg.HostAddress.Count; ++i)
                            {
                                ServerCfg.HostAddress[i].IsDefault = false;
                            }
                        }
                        ServerCfg.HostAddress[index] = item;


                        serverItem = UpdateDefaultWithNum();
                        if (isSave)
                        {
                            UpdateINI();
                        }
                        result = true;
                    }
                }
                RaiseDefaultServerItemChangedEvent(serverItem);
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
            return result;
        }

        /// <summary>
        /// A null item, which means no default was promoted, raises nothing.
        /// </summary>
        private void RaiseDefaultServerItemChangedEvent(ServerItem serverItem)
        {
            if (serverItem != null && OnDefaultServerItemChanged != null)
            {
                OnDefaultServerItemChanged(serverItem);
            }
        }

        /// <summary>
        /// Rewrites the host section from ServerCfg: ServerNum, LastNum, then ServerName, IP and
        /// Port for each position. After a removal, HostNum + 1 is the number the list no longer
        /// uses; for example, going from 4 hosts to 3 writes null to ServerName4, IP4 and Port4.
        /// Nothing is written while ConfigFullPath is null.
        /// </summary>
        private void UpdateINI(bool hasRemoveItem = false)
        {
            if (hasRemoveItem && ServerCfg.ConfigFullPath != null)
            {
                K1IniHelper.Write(serverName, $"ServerName{ServerCfg.HostNum + 1}", null, ServerCfg.ConfigFullPath);
                K1IniHelper.Write(serverName, $"IP{ServerCfg.HostNum + 1}", null, ServerCfg.ConfigFullPath);
                K1IniHelper.Write(serverName, $"Port{ServerCfg.HostNum + 1}", null, ServerCfg.ConfigFullPath);
            }
            if (ServerCfg.ConfigFullPath != null)
            {
                K1IniHelper.Write(serverName, "ServerNum", $"{ServerCfg.HostNum}", ServerCfg.ConfigFullPath);
                K1IniHelper.Write(serverName, $"LastNum", $"{ServerCfg.LastNum}", ServerCfg.ConfigFullPath);
                if (ServerCfg.HostAddress.Any())
                {
                    for (int i = 0; i < ServerCfg.HostAddress.Count; ++i)
                    {
                        K1IniHelper.Write(serverName, $"ServerName{i + 1}", ServerCfg.HostAddress[i].ServerName ?? "", ServerCfg.ConfigFullPath);
                        K1IniHelper.Write(serverName, $"IP{i + 1}", ServerCfg.HostAddress[i].IP ?? "", ServerCfg.ConfigFullPath);
                        K1IniHelper.Write(serverName, $"Port{i + 1}", $"{ServerCfg.HostAddress[i].Port}", ServerCfg.ConfigFullPath);
                    }
                }
                else
                {
                    //连接配置为空
                    K1IniHelper.Write(serverName, null, null, ServerCfg.ConfigFullPath);
                }
            }
        }
        /// <summary>
        /// Returns the live list, so edits made through it skip _lock, renumbering and INI writes.
        /// </summary>
        public List<ServerItem> GetServerItems()
        {
            return ServerCfg?.HostAddress;
        }
        /// <summary>
        /// True only when a client exists and the SDK reports an established connection.
        /// </summary>
        protected override bool IsAvailable()
        {
            return client != null && client.X2mbSdkGetConnectionStatus() == X2mbSdkConnectionStatus.CONN_STATUS_ESTABLISHED;
        }

        #endregion

        #region Event
        /// <summary>
        /// An answer looks up its sequence in requestInvokeMap, removes it under the lock, and
        /// invokes the stored callback with the response, the original request and the state
        /// object. A publish is queued for the HandlingMsg thread. Other packet types are ignored.
        /// </summary>
        public virtual void OnIncomingPacketHandle(K1X2Msg res)
        {
            int sequence = res.Sequence;
            if (K1Util.X2_PACKET_ANSWER == res.PackType)
            {
                Tuple<K1X2Msg, X2AsyncCallback, object> req = null;
                lock (requestInvokeMap)
                {
                    if (requestInvokeMap.Contains(sequence))
                    {
                        req = (Tuple<K1X2Msg, X2AsyncCallback, object>)requestInvokeMap[sequence];
                        requestInvokeMap.Remove(sequence);
                    }
                }
                // Invoked after the lock is released; a missing entry or a null callback does
                // nothing.
                req?.Item2?.Invoke(res, req.Item1, req.Item3);
            }
            else if (K1Util.X2_PACKET_PUBLISH == res.PackType)
            {
                EnqueueHandlingData(Tuple.Create(this, res));
            }
        }
        /// <summary>
        /// Receives batches from dataExecutor. A message whose sequence has a pending async request
        /// completes that request; every other message goes to OnIncomingPacket. An exception from
        /// one message is logged and the rest of the batch continues.
        /// </summary>
        public void Handle(IEnumerable<K1X2Msg> data)
        {
            foreach (var p in data)
            {
                try
                {
                    if (cache.Get(p.Sequence.ToString()) is TaskCompletionSource<K1X2Msg> tcs)
                    {
                        // Removed before completing. The resulting Removed reason is ignored by
                        // CacheRemovedCallback, so a late expiry cannot replace the reply.
                        cache.Remove(p.Sequence.ToString());
                        tcs.TrySetResult(p);
                    }
                    else
                    {
                        OnIncomingPacket?.Invoke(p);
                    }
                }
                catch (Exception e)
                {
                    HandleError(e);
                }
            }
        }

        #endregion

        #region  通讯方法
        /// <summary>
        /// 异步请求
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        public async Task<K1X2Msg> RequestAsync(K1X2Msg req)
        {
            // Uses AsyncReqTimeout, which the constructor copies from AsyncTimeout (default 30000
            // ms).
            return await RequestAsync(req, AsyncReqTimeout);
        }
        /// <summary>
        /// 异步请求
        /// </summary>
        /// <param name="req"></param>
        /// <param name="asyncTimeout">异步超时时间</param>
        /// <returns></returns>
        public async Task<K1X2Msg> RequestAsync(K1X2Msg req, int asyncTimeout)
        {
            // A null request, or a failed Connect/Init, returns null without sending.
            if (req == null)
            {
                return null;
            }
            if (!_initIsSuccess)
            {
                return null;
            }
            return await RequestSdkAsync(req, asyncTimeout);
        }
        /// <summary>
        /// 同步请求
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        [Obsolete("建议使用RequestAsync代替")]
        public K1X2Msg RequestSync(K1X2Msg req)
        {
            // Uses ReqTimeout, which the constructor copies from SyncTimeout (default 30000 ms).
            return RequestSync(req, ReqTimeout);
        }
        /// <summary>
        /// 同步请求
        /// </summary>
        /// <param name="req"></param>
        /// <param name="syncTimeout">同步超时时间</param>
        /// <returns></returns>
        [Obsolete("建议使用RequestAsync代替")]
        public K1X2Msg RequestSync(K1X2Msg req, int syncTimeout)
        {
            // Returns null without sending when initialization failed.
            if (!_initIsSuccess)
            {
                return null;
            }
            K1X2Msg response = null;
            int sequence = GenSequence();
            req.Sequence = sequence;
            HandleDebugByRequestSync(req, syncTimeout);
            // Registered before sending, in case the reply also arrives through
            // OnIncomingPacketHandle. The returned value still comes from pRspMsg below, and the
            // entry is removed once the send returns.
            lock (requestInvokeMap)
            {
                requestInvokeMap.Add(sequence, new Tuple<K1X2Msg, X2AsyncCallback, object>(req, (res1, req1, obj1) => { response = res1; }, null));
            }
            X2Message pRspMsg = null;
            var syncReq = Converter(req);

            HandleDebugByX2mbSdk("K1X2SdkClient Begin X2mbSdkSendMsg");
            // Blocks for up to syncTimeout milliseconds while the SDK fills pRspMsg.
            var result = client.X2mbSdkSendMsg(syncReq, ref pRspMsg, syncTimeout);
            HandleDebugByX2mbSdk("K1X2SdkClient End X2mbSdkSendMsg");
            lock (requestInvokeMap)
            {
                requestInvokeMap.Remove(sequence);
            }
            client.ReleaseMessage(syncReq);
            // A send error is logged, yet the method still converts whatever pRspMsg holds; a null
            // reply converts to null.
            if (result != 0)
            {
                HandleDebugByX2mbSdk("K1X2SdkClient Begin X2mbSdkGetErrorInfo");
                var error = client.X2mbSdkGetErrorInfo(result);
                HandleDebugByX2mbSdk("K1X2SdkClient End X2mbSdkGetErrorInfo");
                HandleInfo($"K1X2SdkClient X2Sdk RequestSync has error.[{error} 同步请求{req.Service}/{req.FnUrl} 超时时间{ReqTimeout}]");
            }
            // Overwrites any value the callback registered above may have stored in response.
            response = Converter(pRspMsg);

            client.ReleaseMessage(pRspMsg);
            return response;
        }

        #endregion

        #region  Release 相关
        /// <summary>
        /// 获取远程服务器IP+Port
        /// </summary>
        /// <returns></returns>
        public string GetPeerAddr()
        {
            // Returns whatever address string the SDK reports for the current connection.
            HandleDebugByX2mbSdk("K1X2SdkClient Begin X2mbSdkGetPeerAddr");
            var result = client.X2mbSdkGetPeerAddr();
            HandleDebugByX2mbSdk("K1X2SdkClient End X2mbSdkGetPeerAddr");
            return result;
        }
        /// <summary>
        /// 获取本地IP + @Port
        /// </summary>
        /// <returns></returns>
        public string GetLocalAddr()
        {
            // Returns the SDK's local-address string, with debug traces around the call.
            HandleDebugByX2mbSdk("K1X2SdkClient Begin X2mbSdkGetLocalAddr");
            var result = client.X2mbSdkGetLocalAddr();
            HandleDebugByX2mbSdk("K1X2SdkClient End X2mbSdkGetLocalAddr");
            return result;
        }
        /// <summary>
        /// Returns the latency the SDK writes. It stays 0 when the SDK leaves it untouched, and
        /// callers treat 0 as failure. An error code is logged, not thrown.
        /// </summary>
        public int Ping(string ip, int port)
        {
            int latency = 0;
            HandleDebugByX2mbSdk("K1X2SdkClient Begin X2mbSdkPing");

            var ret = client.X2mbSdkPing(ip, port, ref latency);
            HandleDebugByX2mbSdk("K1X2SdkClient End X2mbSdkPing");
            if (ret != 0)
            {
                HandleDebugByX2mbSdk("K1X2SdkClient Begin X2mbSdkGetErrorInfo");
                var error = client.X2mbSdkGetErrorInfo(ret);
                HandleDebugByX2mbSdk("K1X2SdkClient End X2mbSdkGetErrorInfo");
                HandleInfo("K1X2SdkClient X2Sdk Ping has error .[" + error + "]");
            }
            return latency;
        }
        /// <summary>
        /// With a successful ping and testDelay true, state becomes latency / 1000 with two
        /// decimals; for example, 25340 gives "25.34ms". With testDelay false, state keeps its
        /// failure text even on success, and only the return value reports success.
        /// </summary>
        public string AddressPortState(string ip, int port, out string state, bool testDelay = true)
        {
            state = "连接失败";
            string result = "连接失败";
            try
            {
                int latency = Ping(ip, port);
                if (latency == 0)
                {
                    HandleInfo($"测试连接{ip}:{port},连接失败");
                }
                else
                {
                    if (testDelay)
                    {
                        state = (latency / 1000.00).ToString("F2") + "ms";
                    }
                    result = $"连接{ip}:{port}成功";
                }
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
            return result;
        }
        #endregion

        #region  释放
        /// <summary>
        /// disposedValue makes repeat calls harmless. Only the managed path disposes the SDK
        /// client.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    client?.Dispose();
                }
                disposedValue = true;
            }
        }

        /// <summary>
        /// Disposes through the virtual overload and then suppresses finalization.
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
        #endregion
    }
}
