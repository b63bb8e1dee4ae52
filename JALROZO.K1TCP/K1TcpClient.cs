/*
 * Keeps one TCP connection to a server whose address, port and settings come from an INI file,
 * sends encoded messages and turns the received byte stream into decoded messages for a batch
 * dispatcher. Start launches a receive thread, a heartbeat loop task and the DataExecutor, then
 * connects through ReConnect. Each connect attempt must see a packet after heartbeat probes, and
 * the receive thread signals ConnectRet for that. Handle, the IDataHandler callback this client
 * passes to the executor, completes pending RequestAsync tasks kept in a MemoryCache by sequence,
 * or raises OnIncomingPacket. Socket, remain, HeartbeatFailTime and ConnectRet are shared by the
 * receive thread, the heartbeat task and callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Caching;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JALROZO.K1TCP
{
    /// <summary>
    /// Implements IDataHandler so that each constructor can pass this instance to its DataExecutor
    /// as the handler for decoded message batches.
    /// </summary>
    public class K1TcpClient : IDisposable, IDataHandler<K1BaseMsg>
    {
        /*心跳超时时长10秒*/
        private const int HeartBeatTimeout = 10 * 1000;
        /*心跳间隔时长3秒*/ 
        private const int HeartBeatInterval = 3 * 1000;
        
        //buffer大小
        private const int BUF_SIZE = 16777216;
        /// <summary>
        /// Applied by CreateConnect as the kernel send and receive buffer size of every new socket.
        /// BUF_SIZE is instead the size of the receive thread's own reassembly buffer.
        /// </summary>
        private const int defaultBufferSize = 4194304;

        /// <summary>
        /// Created once per instance. Start uses its IsRunning flag to tell a first start from a
        /// later one.
        /// </summary>
        private readonly DataExecutor<K1BaseMsg> dataExecutor;

        #region log

        // Exception
        public event OnK1TcpExceptionEventHandler K1TcpException;
        /// <summary>
        /// 客户端错误通知
        /// </summary>
        public event OnK1TcpErrorEventHandler K1TcpError;
        /// <summary>
        /// 全局信息通知
        /// </summary>
        public event OnK1TcpInfoEventHandler K1TcpInfo;
        /// <summary>
        /// 调试日志信息通知
        /// </summary>
        public event OnK1TcpDebugEventHandler K1TcpDebug;
        /// <summary>
        /// 接收的数据过大
        /// </summary>
        public event OnK1TcpDataOverFlowEventHandler K1TcpOverFlow;

        /// <summary>
        /// 重连次数超出限制
        /// </summary>
        public event OnReConnectOutOfLimit OnReConnectOutOfLimit;

        /// <summary>
        /// 导入dll失败
        /// </summary>
        public event OnImportDllFailed OnImportDllFailed;


        /// <summary>
        /// Also names the INI section that GetConfig reads for host count, host index, IP and port.
        /// ChangeIni, SwitchConnect and GetEnableOptimal read the serverName field directly
        /// instead.
        /// </summary>
        public virtual string ServerName
        { get { return serverName; } }
        #endregion log

        /// <summary>
        /// Receives socket failures wrapped by GenK1SocketException and the reconnect-limit
        /// exception. The log events above get plain text or raw exceptions.
        /// </summary>
        public event DOnError OnError;
        /// <summary>
        /// Raised from Handle for each decoded packet whose sequence matches no pending
        /// RequestAsync entry.
        /// </summary>
        public event DOnIncomingPacket OnIncomingPacket;
        /// <summary>
        /// OnConnect and OnDisconnect are paired through IsConnected: ReConnect raises OnConnect
        /// only while the flag is false, and ForceClose raises OnDisconnect only while it is true.
        /// </summary>
        public event DOnConnect OnConnect;
        public event DOnDisconnect OnDisconnect;

        /// <summary>
        /// Read live from ServerCfg, so Host and Port follow ChangeIni and SwitchConnect when they
        /// move to another configured host.
        /// </summary>
        public string Host { get { return ServerCfg.Ip; } }
        public int Port { get { return ServerCfg.Port; } }
        public string ConnInfo { get { return this.Host + ":" + this.Port.ToString(); } }

        public int HostNum { get { return ServerCfg.HostNum; } }
        public int MaxSwitchTimes { get { return ServerCfg.MaxSwitchTimes; } }

        /// <summary>
        /// 应答通知超时时长，默认10秒
        /// </summary>
        protected int AsyncReqTimeout { get; set; } = 10 * 1000;

        /// <summary>
        /// 请求的默认超时时长，默认5秒
        /// </summary>
        protected int ReqTimeout { get; set; } = 5 * 1000;

        /// <summary>
        /// 重连的最大次数
        /// </summary>
        public static int MaxReConnTimes { get; set; } = 1000;

        private static int reConnTimes = 0;
        /// <summary>
        /// Consecutive failed connect attempts made by ReConnect. Any success there resets it to 0.
        /// </summary>
        private int reSingleConnTimes = 0;

        public Socket Socket { get; private set; }

        /// <summary>
        /// A live poll through IsAvailable on every read, not the IsConnected event flag.
        /// </summary>
        public bool Connected { get { return IsAvailable(); } }
        private bool _ipAddressIsInValid { get { return string.IsNullOrWhiteSpace(Host); } }
        /// <summary>
        /// Example: with MaxReConnTimes 10 from GetConfig, the tenth consecutive failure makes this
        /// true, and ReConnect turns to SwitchConnect.
        /// </summary>
        private bool OutOfSingleLimit
        {
            get
            {
                return reSingleConnTimes >= MaxReConnTimes;
            }
        }

        /// <summary>
        /// Serializes the close-and-connect section of ReConnect, which the heartbeat task, the
        /// receive thread's reconnect task and callers can all enter. Send, ForceClose called from
        /// Dispose and the receive loop do not take this lock.
        /// </summary>
        private readonly object socketLock = new object();

        private string tcpClientName = "交易";

        /// <summary>
        /// Both background loops check this flag at the top of each pass, so after Dispose they end
        /// once their current pass is finished.
        /// </summary>
        private bool isDisposed = false;

        protected string serverName = "SERVER";

        /// <summary>
        /// Holds one TaskCompletionSource per pending RequestAsync, keyed by the request's Sequence
        /// as text. An entry leaves either in Handle when a matching reply arrives or by expiry
        /// through CacheRemovedCallback.
        /// </summary>
        private readonly MemoryCache cache = new MemoryCache(typeof(K1TcpClient).FullName);

        private int _receiveErrNum = 0;

        protected string ConfigFileName = "K1TCP.ini";

        internal Encoding Encoding { get { return ServerCfg.Encoding; } }

        public ServerConfig ServerCfg { get; internal set; } = new ServerConfig();

        /// <summary>
        /// Set on every non-empty receive, on each successful ReConnect and when the heartbeat loop
        /// starts. In this class it is read only for a log message.
        /// </summary>
        public DateTime LastActiveTime { get; private set; } = DateTime.Now;

        /// <summary>
        /// Count of undecoded bytes at the front of the receive buffer. Reads append after them.
        /// ReConnect resets it to 0 so that bytes from the old connection are not joined to the new
        /// stream.
        /// </summary>
        private int remain = 0;

        #region 重连相关

        /// <summary>
        /// 是否可以切换配置
        /// </summary>
        public bool CanChangeServerConfig { get; set; } = true;

        //最大心跳次数
        public int MaxHeartbeatTime { get; set; } = 3;
        //当前心跳失败次数
        protected int HeartbeatFailTime = 0;
        //是否已经超过最大限制
        protected bool IsReConnectOutOfLimit = false;
        //私用心跳事件
        protected ManualResetEventSlim ConnectRet = new ManualResetEventSlim(true);
        //超出最大心跳失败时间
        private bool OverHeartbeatTime { get { return this.HeartbeatFailTime > this.MaxHeartbeatTime; } }

        #endregion 重连相关

        /// <summary>
        /// Records that OnConnect was raised without a matching OnDisconnect. It is not a live
        /// connection test; IsAvailable does that.
        /// </summary>
        private bool IsConnected = false;

        public K1TcpClient()
        {
            // Uses the same dispatcher arguments as the defaults of the other constructor:
            // batchCount 1000, maxUnHandle int.MaxValue, waitTime 10. Nothing runs until Start.
            dataExecutor = new DataExecutor<K1BaseMsg>(this, 1000, int.MaxValue, 10);
        }

        public K1TcpClient(int batchCount = 1000, int maxUnHandle = int.MaxValue, int waitTime = 10)
        {
            dataExecutor = new DataExecutor<K1BaseMsg>(this, batchCount, maxUnHandle, waitTime);
        }

        /// <summary>
        /// 为切换服务器增加配置ini的方法
        /// </summary>
        public void ChangeIni()
        {
            try
            {
                // Rereads which configured host to use: ServerNum, LastNum, then IP{LastNum} and
                // Port{LastNum}. For example, LastNum 2 reads IP2 and Port2.
                ServerCfg.HostNum = int.Parse(K1IniHelper.Read(serverName, "ServerNum", "1", ServerCfg.ConfigFullPath));
                ServerCfg.LastNum = int.Parse(K1IniHelper.Read(serverName, "LastNum", "1", ServerCfg.ConfigFullPath));
               
                ServerCfg.Ip = K1IniHelper.Read(serverName, string.Format("IP{0}", ServerCfg.LastNum), null, ServerCfg.ConfigFullPath);
                // If no IP is configured, this returns here, leaving Port at its previous value
                // and LastNum unchanged.
                if (_ipAddressIsInValid)
                {
                    return;
                }
                ServerCfg.Port = int.Parse(K1IniHelper.Read(serverName, string.Format("Port{0}", ServerCfg.LastNum), null, ServerCfg.ConfigFullPath));
            }
            catch
            {
                // On any exception while reading, such as a non-numeric value in int.Parse, the
                // host index goes back to 1 both in memory and in the file. Ip and Port keep
                // whatever was already assigned.
                ServerCfg.LastNum = 1;
                K1IniHelper.Write(serverName, "LastNum", "1", ServerCfg.ConfigFullPath);
            }
        }

        /// <summary>
        /// 启动TcpClient
        /// </summary>
        protected void K1TcpClientStart()
        {
            // Replaces the whole ServerCfg with a fresh read from the INI file, so values set
            // earlier on ServerCfg are lost. GetConfig also overwrites the static MaxReConnTimes.
            ServerCfg = GetConfig();
            Start();
        }

        /// <summary>
        /// 发送指定的数据包到服务器
        /// </summary>
        /// <param name="packet">指定的数据包</param>
        /// <returns></returns>
        public bool Send(K1BaseMsg packet)
        {
            try
            {
                // Encoding runs inside the try, but only socket and disposed-socket exceptions are
                // caught. Any other exception from the encoder reaches the caller instead of
                // becoming false.
                byte[] p = K1Codec.Encode(packet);
                // Read once: the heartbeat or receive thread may close and clear Socket meanwhile.
                var socket = Socket;
                if (socket == null)
                {
                    return false;
                }
                socket.Send(p);
                return true;
            }
            catch (SocketException ex)
            {
                // Socket errors go both to OnError, wrapped as a K1SocketException, and to the
                // K1TcpException log event.
                this.RaiseK1Exception(ex);
                this.HandleError(ex);
                return false;
            }
            catch (ObjectDisposedException ex)
            {
                // This catch is reached when another thread closes the socket between the read
                // above and the send.
                this.HandleError(ex);
                return false;
            }
        }

        /// <summary>
        /// 发送指定的数据包到服务器为异步应答
        /// </summary>
        /// <param name="req">请求数据包</param>
        /// <param name="timeout">等待应答包的毫秒数,0为无限等待.</param>
        /// <returns></returns>
        protected virtual Task<K1BaseMsg> RequestAsync(K1BaseMsg req, int timeout = 10000)
        {
            if (req == null)
            {
                return null;
            }
            // Expiry is absolute from now, and the expired callback resolves the task with null.
            // Example: timeout 10000 gives a null result about 10 s later if no reply with a
            // matching sequence arrives; timeout 0 never expires.
            var cacheItem = new CacheItemPolicy
            {
                AbsoluteExpiration = timeout == 0 ? ObjectCache.InfiniteAbsoluteExpiration : DateTime.Now.AddMilliseconds(timeout),
                RemovedCallback = CacheRemovedCallback
            };
            // The completion source is stored before sending, so a reply that the receive thread
            // decodes right after the send already finds its entry.
            var tcs = new TaskCompletionSource<K1BaseMsg>();
            // Handle looks up the same key, the Sequence as text.
            this.cache.Set(req.Sequence.ToString(), tcs, cacheItem);

            // On a failed send the cache entry stays. It expires later, when CacheRemovedCallback
            // completes the unused task with null and logs a timeout.
            if (!Send(req))
            {
                return Task.FromResult<K1BaseMsg>(null);
            }

            return tcs.Task;
        }


        /// <summary>
        /// 缓存失效回掉
        /// </summary>
        /// <param name="arguments"></param>
        private void CacheRemovedCallback(CacheEntryRemovedArguments arguments)
        {
            // Only expiry completes the task here. Handle removes entries with reason Removed
            // after it has matched a reply, and this callback must not overwrite that reply.
            if (arguments.RemovedReason != CacheEntryRemovedReason.Expired)
            {
                return;
            }
            var tcs = arguments.CacheItem.Value as TaskCompletionSource<K1BaseMsg>;
            if (tcs == null)
            {
                this.HandleError("K1TCP.K1TcpClient.CacheRemovedCallback CacheItem.Value as TaskCompletionSource<K1BaseMsg> is null");
                return;
            }
            // TrySetResult, unlike SetResult, does not throw if Handle completed the task in a
            // race with expiry.
            tcs.TrySetResult(null);
            this.HandleError($"K1TCP.K1TcpClient.CacheRemovedCallback 异步请求应答超时(超时时间:{this.AsyncReqTimeout}毫秒)");
        }


        /// <summary>
        /// 启动客户端
        /// </summary>
        protected void Start()
        {
            if (string.IsNullOrWhiteSpace(ConnInfo))
            {
                this.HandleError($"connect info is null!!!");
                return;
            }

            // A started client (K1MarketClient() starts in its constructor) only connects again: a
            // second receive thread and dispatcher would split the stream and the batches.
            if (dataExecutor.IsRunning)
            {
                this.ReConnect(this.serverName);
                return;
            }

            this.HandleInfo($"start tcp client begin:{this.ConnInfo}");

            //启动接收数据包线程
            Thread thread = new Thread(ReceiveMsg);
            // A dedicated thread, because ReceiveMsg blocks in Socket.Receive for the life of the
            // client. The background flag keeps it from holding the process open at exit.
            thread.Priority = ThreadPriority.AboveNormal;
            thread.IsBackground = true;
            thread.Start();

#pragma warning disable 
            //启动发送心跳包
            Task.Run(async () =>
            {
                try
                {
                    // The heartbeat loop catches its own per-pass errors, so this catch sees only
                    // failures that escape it.
                    await this.HeartBeatTimer();
                }
                catch (Exception ex)
                {
                    this.HandleError($"{this.ConnInfo} start heart beat thread fail:{ex.ToString()}");
                }
            });
#pragma warning restore 

            //启动数据分发器
            dataExecutor.Start();
            this.HandleInfo($"start tcp client succeed:{this.ConnInfo}");

            // The threads and the dispatcher must run before the first connect: SocketConnect
            // waits for a packet after its heartbeat probes, and only the receive thread can
            // signal that through ConnectRet.
            this.ReConnect(this.serverName);
        }
       
        public void SetTcpClientName(string tcpName)
        {
            // The name appears in the messages that GenK1SocketException builds for timeout and
            // not-connected errors.
            this.tcpClientName = tcpName;
        }

        /// <summary>
        /// 重连
        /// </summary>
        /// <param name="hostName">获取主机字符名</param>
        /// <param name="userAvailable">重连前是否验证连接有效性</param>
        /// <returns></returns>
        public virtual bool ReConnect(string hostName = null, bool userAvailable = true)
        {
            // Once RaiseOnReConnectOutOfLimit has set this flag, nothing in this class clears it,
            // so every later call returns false at once.
            if (this.IsReConnectOutOfLimit)
            {
                this.HandleDebug("K1MarketClient Begin ReConnect IsReConnectOutOfLimit is True");
                return false;
            }

            // This runs before the availability check, so every call rereads the INI, even on a
            // healthy link, and may point Host and Port at another host for the next connect.
            if (this.CanChangeServerConfig)
            {
                //切换config用的方法放在此处，避免不同实现重写同一方法 
                this.ChangeIni();
            }

            // Fast path without the lock for a link that still polls as usable.
            if (this.IsAvailable() && userAvailable)
            {
                return true;
            }

            lock (socketLock)
            {
                // Checked again inside the lock because another thread may have reconnected while
                // this one waited. Passing userAvailable false skips both checks and forces a new
                // connection.
                if (this.IsAvailable() && userAvailable)
                {
                    return true;
                }

                #region 异常验证

                // With no IP configured, this gives up without closing the current socket.
                if (this._ipAddressIsInValid)
                {
                    return false;
                }

                #endregion 异常验证

                // Closing first raises OnDisconnect if OnConnect had been raised, so the next
                // success raises OnConnect again.
                this.ForceClose();  //关闭原始连接
                this.remain = 0;     //清空收包指针

                // An attempt also fails when the TCP connect succeeds but no packet arrives during
                // MaxHeartbeatTime heartbeat probes.
                var result = this.SocketConnect();
                if (result)
                {
                    reSingleConnTimes = 0;
                }
                else
                {
                    // Failures are counted per client instance; the limit MaxReConnTimes is static
                    // and shared.
                    reSingleConnTimes++;
                    if (this.OutOfSingleLimit)
                    {
                        if (this.IsReConnectOutOfLimit)
                        {
                            return false;
                        }

                        //重新寻找有效连接
                        if (!this.SwitchConnect())
                        {
                            // SwitchConnect failed, either with Strategy None or after all its
                            // rounds. The limit is reported through OnError and the out-of-limit
                            // event, and that event also sets IsReConnectOutOfLimit.
                            if (!this.IsReConnectOutOfLimit)
                            {
                                var ex = K1SocketException.GenMaxReConnException();
                                if (this.OnError != null)
                                {
                                    this.OnError(this, ex);
                                }
                                this.RaiseOnReConnectOutOfLimit();
                            }
                        }
                        else
                        {
                            // A host found by SwitchConnect counts as success for this call.
                            result = true;
                        }
                    }

                    if (!result)
                    {
                        return false;
                    }
                }

                // Only successful attempts reach this point, so LastActiveTime marks the new
                // connection.
                this.LastActiveTime = DateTime.Now;
            }

             #region 触发事件

            // Raised after the lock is released, so a slow handler does not block other threads
            // that are waiting to reconnect.
            if (!this.IsConnected)
            {
                this.OnConnect?.Invoke(this);
                this.IsConnected = true;
            }

            #endregion 触发事件

             return true;
        }

        /// <summary>
        /// 在连接成功的情况下发送心跳包验证
        /// </summary>
        private bool SendHeartBeatPackageForTime()
        {
            bool answered = false;
            // ConnectRet starts signaled and may hold a signal from the old connection. Resetting
            // it first makes only a packet that arrives after this point count as an answer.
            ConnectRet.Reset();
            // Example: MaxHeartbeatTime 3 with HeartbeatWaitTime 2000 sends up to three heartbeats
            // and waits up to about 6 s in total. Any decoded packet, not only a heartbeat reply,
            // ends the wait.
            for (var i = 0; i < MaxHeartbeatTime; i++)
            {
                SendHeartBeatPackage();
                if (this.ConnectRet.Wait(ServerCfg.HeartbeatWaitTime))
                {
                    answered = true;
                    break;
                }
            }
            return answered;
        }

        /// <summary>
        /// 重连 转换IP或域名确认
        /// </summary>
        /// <returns></returns>
        private bool SwitchConnect()
        {
            #region 异常验证

            // With Strategy None, host switching is off and ReConnect reports the limit at once.
            if (this.ServerCfg.Strategy == SwitchStrategy.None)
            {
                return false;
            }

            #endregion 异常验证

            // Makes up to MaxSwitchTimes rounds. Each round tries hosts in order from 1 to
            // HostNum. For example, HostNum 3 tries IP1/Port1, IP2/Port2 and IP3/Port3, then
            // sleeps SwitchTime ms before the next round.
            for (int i = 0; i < this.ServerCfg.MaxSwitchTimes; i++)
            {
                //切换到第一个可用域名
                this.ServerCfg.LastNum = 1;
                for (int j = 0; j < this.ServerCfg.HostNum; j++)
                {
                    if (this.ServerCfg.LastNum > this.ServerCfg.HostNum)
                    {
                        this.HandleError("K1TCP.K1TcpClient.SwitchConnect LastNum has invaild data");
                        return false;
                    }
                    // Ip and Port are replaced in ServerCfg, so Host, Port and the log text follow
                    // the host being tried.
                    this.ServerCfg.Ip = K1IniHelper.Read(serverName, $"IP{this.ServerCfg.LastNum}", null, ServerCfg.ConfigFullPath);
                    this.ServerCfg.Port = int.Parse(K1IniHelper.Read(serverName, $"Port{this.ServerCfg.LastNum}", null, ServerCfg.ConfigFullPath));
                    // SocketConnect includes the heartbeat probe, so a host counts only if it
                    // actually answers.
                    if (!this.SocketConnect())
                    {
                        //如果连接失败，那么切换到下一个IP/域名
                        this.ServerCfg.LastNum++;
                        continue;
                    }

                    //保存最后一个可用的连接
                    K1IniHelper.Write(this.serverName, "LastNum", $"{this.ServerCfg.LastNum}", this.ServerCfg.ConfigFullPath);
                    // LastNum was saved to the INI, so the next ChangeIni or GetConfig starts from
                    // this host.
                    return true;
                }

                // This sleep blocks while the thread still holds socketLock from ReConnect, so
                // other reconnect attempts wait during the whole switch.
                System.Threading.Thread.Sleep(this.ServerCfg.SwitchTime);
            }

            return false;
        }

        /// <summary>
        /// Socket的连接
        /// </summary>
        /// <returns></returns>
        private bool SocketConnect()
        {
            bool connected = false;
            try
            {
                // Closes the socket of an earlier failed attempt, e.g. of the previous host that
                // SwitchConnect tried.
                this.ForceClose();
                // CreateConnect blocks in Socket.Connect. A refused or unreachable host throws
                // SocketException, which becomes false plus an OnError report.
                this.Socket = this.CreateConnect();
                // The socket is assigned before the probe so that heartbeats go out on it and the
                // receive thread reads its replies. If the probe fails, the socket stays assigned
                // until the next ForceClose.
                if (SendHeartBeatPackageForTime())
                {
                    connected = true;
                }
            }
            catch (SocketException ex)
            {
                this.RaiseK1Exception(ex);
            }
            return connected;
        }

        /// <summary>
        /// 在切换服务器的时候不会设置当前IP活动状态
        /// </summary>
        /// <param name="hostName"></param>
        /// <returns></returns>
        public virtual bool ReConnectForChangeAddress(string hostName = null)
        {
            // Passing userAvailable false skips the health checks, so a new connection is made
            // even when the current one is healthy.
            return ReConnect(hostName, false);
        }

        /// <summary>
        /// 在由于重连次数耗尽的情况下的重连
        /// 获取是否强制重新连接
        /// 避免无限次数地触发了默认主机OnConnected事件
        /// </summary>
        /// <returns></returns>
        public virtual bool ReConnectForOutOfLimit(string hostName = null, bool userAvailable = true)
        {
            // Forwards unchanged to ReConnect.
            return ReConnect(hostName, userAvailable);
        }

        /// <summary>
        /// 接收数据包线程处理
        /// </summary>
        private void ReceiveMsg()
        {
            this.HandleInfo("start receive thread...");
            // One reassembly buffer of BUF_SIZE bytes for the whole life of the thread. The bytes
            // in [0, remain) are undecoded data carried from one read to the next.
            var buf = new byte[BUF_SIZE];
            while (!isDisposed)
            {
                try
                {
                    // Polls for up to 1 ms. While there is no socket or the peer has closed, the
                    // thread idles in 100 ms steps instead of looping through errors.
                    if (!this.SocketIsAvailable())
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                    // Socket is read again here because another thread may have cleared it after
                    // the check above.
                    if (Socket != null)
                    {
                        // Reads into the free space after the undecoded bytes. For example, with
                        // remain 100 it writes from offset 100 and takes at most BUF_SIZE minus
                        // 100 bytes.
                        int rc = Socket.Receive(buf, remain, buf.Length - remain, SocketFlags.None);
                        if(rc <= 0)
                        {
                            // A read of zero bytes is counted; only the fourth consecutive one
                            // triggers a reconnect, and the counter restarts at 0 after it, so a
                            // single empty read does not drop the connection. The reconnect runs
                            // on another thread, as this one must go on reading to receive the
                            // heartbeat reply that the reconnect waits for.
                            this._receiveErrNum++;
                            if (this._receiveErrNum > 3)
                            {
                                this._receiveErrNum = 0;
                                Task.Run(() => this.ReConnect(this.serverName));
                            }
                            continue;
                        }

                        //接受到任何数据，都更新最后活跃时间
                        this.LastActiveTime = DateTime.Now;
                        remain += rc;

                        //解析报文
                        int pos;
                        // pos is used as the number of leading bytes consumed by the returned
                        // packets.
                        var pkts = K1Codec.Decode(buf, remain, out pos);
                        if(pos>0)
                        {
                            // Moves the unconsumed tail to the front. For example, with remain
                            // 1000 and pos 900 it copies 100 bytes to offset 0, and remain becomes
                            // 100.
                            Array.Copy(buf, pos, buf, 0, remain - pos);
                            remain -= pos;
                        }else
                        {
                            // If nothing was consumed and more than half the buffer (8388608
                            // bytes) is filled, the data are dropped, so the buffer never fills
                            // completely.
                            if (remain > (buf.Length / 2))
                            {
                                this.HandleError($"drop dirty data:{remain},proced:{pos}...");
                                remain = 0;
                            }
                        }

                        // Any decoded packet, not only a heartbeat reply, shows the link is alive
                        // and clears the count of unanswered heartbeats.
                        if (pkts.Any())
                        {
                            this.ConnectRet.Set();   //如果收到任意报文，则收到应答
                            this.HeartbeatFailTime = 0;   //如果收到任意报文，则清0
                        }

                        if (!pkts.Any())
                        {
                            continue;
                        }
                        // The batch is queued for the DataExecutor that was created with this
                        // client as its handler.
                        this.dataExecutor.Enqueue(pkts);
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }
                catch (SocketException ex)
                {
                    // Errors do not end the loop. After a 100 ms pause it tries again, until the
                    // client is disposed.
                    this.RaiseK1Exception(ex);
                    this.HandleError(ex);
                    Thread.Sleep(100);
                }
                catch (Exception ex)
                {
                    this.HandleError(ex);
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// 心跳（异步Task），如果没有连接，那么启动重连
        /// </summary>
        private async Task HeartBeatTimer()
        {
            this.LastActiveTime = DateTime.Now;
            this.HandleInfo($"{ConnInfo},start heart beat thead...");
            while (!isDisposed)
            {
                try
                {
                    // An unavailable link is reconnected only once OverHeartbeatTime holds. Until
                    // then the loop keeps sending heartbeats, and each one raises
                    // HeartbeatFailTime. With MaxHeartbeatTime 3, the fourth heartbeat without any
                    // received packet leads to ReConnect, followed by a wait of ReconnWaitTime
                    // (default 5000 ms).
                    if (!this.IsAvailable())
                    {
                        HandleError($"the connection is not available,disconnect the connection:{this.ConnInfo},LastActiveTime:{this.LastActiveTime}");
                        if (OverHeartbeatTime)
                        {
                            this.ReConnect(this.serverName);
                            await Task.Delay(this.ServerCfg.ReconnWaitTime);
                            continue;
                        }
                    }
                    // One heartbeat every 3 s, even on a healthy link. With a null Socket nothing
                    // is sent, but the heartbeat still counts as unanswered.
                    await Task.Delay(HeartBeatInterval);
                    this.SendHeartBeatPackage();
                }
                catch (Exception ex)
                {
                    // Any error, such as a failed send on a broken socket, is logged, and the loop
                    // continues.
                    HandleError($"send heartbeat to server fail:{this.ConnInfo},{ex.ToString()}");
                }
            }
        }

        /// <summary>
        /// 告知接受线程等待心跳，退出“是否连接”验证
        /// </summary>
        private void SendHeartBeatPackage()
        {
            // The heartbeat is counted before it is sent, and only a received packet resets the
            // count. Once the count passes MaxHeartbeatTime, ConnectRet is reset so that a waiter
            // needs a fresh packet.
            this.HeartbeatFailTime++;
            if (this.OverHeartbeatTime)
            {
                ConnectRet.Reset();
            }

            K1HeartbeatMsg pkt = K1HeartbeatMsg.getSingleton();
            byte[] data = K1Codec.Encode(pkt);
            // Send exceptions reach the caller: HeartBeatTimer logs them, and SocketConnect turns
            // a SocketException into a failed connect.
            Socket?.Send(data);
        }




        #region 验证链接相关

        /// <summary>
        /// 链接是否正常
        /// </summary>
        /// <returns></returns>
        protected virtual bool IsAvailable()
        {
            if (Socket == null)
            {
                return false;
            }
            //大于1为不可用
            bool readable = Socket.Poll(1000, SelectMode.SelectRead); 
            //无数据可读取
            bool noData = (Socket.Available == 0);  
            // A read poll of 1 ms reports true either when data is waiting or when the peer has
            // closed. True with zero bytes available is taken as a closed peer.
            if ((readable && noData) || !Socket.Connected)
            {
                return false;
            }
            //超时三次视为失去连接，其他超时不做连接可用验证
            else if (OverHeartbeatTime)
            {
                // Unlike SocketIsAvailable, too many unanswered heartbeats also mark the link as
                // down here, and that is what makes ReConnect and the heartbeat loop reconnect.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Socket 是否可用（仅在接收线程时验证）
        /// 主要是解决无连接状态下，大约100ms一次的错误日志
        /// </summary>
        /// <returns></returns>
        private bool SocketIsAvailable()
        {
            // The receive thread uses this check instead of IsAvailable, so it keeps reading while
            // heartbeats are unanswered. Otherwise it would stop reading and never see the packet
            // that resets HeartbeatFailTime.
            if (Socket == null)
            {
                return false;
            }

            //大于1为不可用
            bool readable = Socket.Poll(1000, SelectMode.SelectRead);
            //无数据可存取
            bool noData = (Socket.Available == 0);
           
            //无数据可读取
            if ((readable && noData) || !Socket.Connected)
            {
                return false;
            }

            return true;
        }

        #endregion  验证链接相关

        /// <summary>
        /// 初始化套接字
        /// </summary>
        /// <returns></returns>
        private Socket CreateConnect()
        {
            bool isIPv6 = false;
            IPAddress ipAddress;
            // Only a literal IPv6 address selects an IPv6 socket. Host names and IPv4 addresses
            // get an IPv4 socket.
            if (IPAddress.TryParse(Host, out ipAddress))
            {
                if (AddressFamily.InterNetworkV6 == ipAddress.AddressFamily)
                {
                    isIPv6 = true;
                }
            }

            var addressFamily = isIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
            var socket = new Socket(addressFamily, SocketType.Stream, ProtocolType.Tcp);

            // Sets keep-alive and 4194304-byte kernel buffers, turns off Nagle so small heartbeats
            // go out at once, and uses blocking mode, which the Receive loop and Send rely on.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            socket.ReceiveBufferSize = defaultBufferSize;
            socket.SendBufferSize = defaultBufferSize;
            socket.NoDelay = true;
            socket.Blocking = true;
            this.HandleInfo($"begin connect to:{this.ConnInfo}");
            socket.Connect(Host, Port);
            this.HandleInfo($"connect to {this.ConnInfo} succeed");
            return socket;
        }

        /// <summary>
        /// 从K1TCP.ini中读取分离出的配置信息
        /// </summary>
        /// <returns></returns>
        protected virtual ServerConfig GetConfig()
        {
            var config = new ServerConfig();
            // The file sits in the application base directory under ConfigFileName, which a
            // subclass can change before starting.
            config.ConfigFullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, this.ConfigFileName);
          
            // Settings shared by all servers come from the SYSTEM section, and the third argument
            // of each read is passed as the default.
            config.EnableHeartbeat = Convert.ToBoolean(K1IniHelper.Read("SYSTEM", "EnableHeartbeat", "true", config.ConfigFullPath));
            config.ConnTimeOut = int.Parse(K1IniHelper.Read("SYSTEM", "ConnTimeOut", "5000", config.ConfigFullPath));
            config.ReconnWaitTime = int.Parse(K1IniHelper.Read("SYSTEM", "ReconWaitTime", "5000", config.ConfigFullPath));
            config.MaxReConnTimes = int.Parse(K1IniHelper.Read("SYSTEM", "MaxReConnTimes", "10", config.ConfigFullPath));
            config.MaxSwitchTimes = int.Parse(K1IniHelper.Read("SYSTEM", "MaxSwitchTimes", "10", config.ConfigFullPath));
            config.AsyncTimeout = int.Parse(K1IniHelper.Read("SYSTEM", "AsyncTimeout", "30000", config.ConfigFullPath)); 
            config.SyncTimeout = int.Parse(K1IniHelper.Read("SYSTEM", "SyncTimeout", "30000", config.ConfigFullPath));
            config.Strategy = (SwitchStrategy)int.Parse(K1IniHelper.Read("SYSTEM", "Strategy", "0", config.ConfigFullPath));
            config.HeartbeatWaitTime = int.Parse(K1IniHelper.Read("SYSTEM", "HeartbeatWaitTime", "2000", config.ConfigFullPath));

            // This also updates the static MaxReConnTimes used by every instance. A value of 0 or
            // below becomes int.MaxValue.
            MaxReConnTimes = config.MaxReConnTimes;
            if (!(MaxReConnTimes > 0))
            {
                MaxReConnTimes = int.MaxValue;
            }

            // The host list lives in the section named by ServerName. For example, LastNum 2
            // selects IP2 and Port2, with 8000 passed as the default port.
            config.HostNum = int.Parse(K1IniHelper.Read(this.ServerName, "ServerNum", "1", config.ConfigFullPath));
            config.LastNum = int.Parse(K1IniHelper.Read(this.ServerName, "LastNum", "1", config.ConfigFullPath));
            config.Ip = K1IniHelper.Read(this.ServerName, $"IP{config.LastNum.ToString()}", "", config.ConfigFullPath);
            config.Port = int.Parse(K1IniHelper.Read(this.ServerName, $"Port{config.LastNum.ToString()}", "8000", config.ConfigFullPath));

            config.EnableOptimal = Convert.ToBoolean(K1IniHelper.Read("SYSTEM", GetEnableOptimal(), "false", config.ConfigFullPath));
            return config;
        }

        /// <summary>
        /// 释放自身资源
        /// </summary>
        public virtual void Dispose()
        {
            // The flag is set first so that both background loops stop at their next check.
            this.isDisposed = true;
            ForceClose();
        }

        /// <summary>
        /// 强制关闭连接
        /// </summary>
        private void ForceClose()
        {
            // A null Socket means the connection is already closed, so there is no event and no
            // log.
            if (this.Socket == null)
            {
                return;
            }
            try
            {
                this.Socket.Close();

                #region 触发事件

                if (IsConnected)
                {
                    this.OnDisconnect?.Invoke(this);
                    this.IsConnected = false;
                }

                #endregion 触发事件
            }
            catch
            {
            }
            // Cleared even when Close threw, so later checks treat the client as unconnected.
            this.Socket = null;
            // Logged through K1TcpError even for an intended close, such as one from Dispose.
            this.HandleError($"close connect:{this.ConnInfo}!");
        }

        /// <summary>
        /// 断开连接
        /// </summary>
        public virtual void DisConnect()
        {
            //断开连接
            this.ForceClose();
        }

        /// <summary>
        /// 触发异常事件
        /// </summary>
        /// <param name="ex"></param>
        private void RaiseK1Exception(SocketException ex)
        {
            // Any exception from OnError handlers is swallowed, so the receive, send and connect
            // paths carry on.
            try
            {
                var k1ex = this.GenK1SocketException(ex);
                if (this.OnError != null)
                {
                    this.OnError(this, k1ex);
                }
            }
            catch
            {
            }
        }

        protected virtual void RaiseOnImportDllFailed()
        {
            this.OnImportDllFailed?.Invoke();
        }

        #region 包处理

        /// <summary>
        /// 封装Socket异常
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        private K1SocketException GenK1SocketException(SocketException ex)
        {
            var k1Error = new K1SocketException(ex);
            // Only the timeout and not-connected codes get a message that includes tcpClientName.
            // Any other code keeps the message set by the K1SocketException constructor.
            var errorCode = ex.ErrorCode;
            if (errorCode == (int)SocketError.TimedOut)
            {
                k1Error.Message = $"{this.tcpClientName} 服务器没有响应，通讯连接超时";
            }
            else if (errorCode == (int)SocketError.NotConnected)
            {
                k1Error.Message = $"{this.tcpClientName} 通讯连接已断开，请稍后重试";
            }
            return k1Error;
        }

        /// <summary>
        /// 接收数据包回调
        /// </summary>
        /// <param name="data"></param>
        public void Handle(IEnumerable<K1BaseMsg> data)
        {
            // Each packet is first matched by Sequence to a pending RequestAsync. A match
            // completes that task, and the packet is then not raised as OnIncomingPacket.
            foreach (var packet in data)
            {
                try
                {
                    //触发应答
                    var cacheTcs = this.cache.Get(packet.Sequence.ToString()) as TaskCompletionSource<K1BaseMsg>;
                    if (cacheTcs != null)
                    {
                        // Removed before completing, with reason Removed, so CacheRemovedCallback
                        // leaves the task alone.
                        this.cache.Remove(packet.Sequence.ToString());
                        cacheTcs.TrySetResult(packet);
                        continue;
                    }

                    #region 触发事件

                    if (this.OnIncomingPacket != null)
                    {
                        this.OnIncomingPacket(packet);
                    }

                    #endregion 触发事件
                }
                catch (Exception ex)
                {
                    // An error while handling one packet is logged, and the rest of the batch is
                    // still handled.
                    this.HandleError(ex);
                }
            }
        }

        #endregion 包处理

        #region Log回调统一入口

        /// <summary>
        /// Every log call in this class goes through these virtual methods. Each one forwards to
        /// its event only when that event has subscribers.
        /// </summary>
        public virtual void HandleError(Exception error)
        {
            this.K1TcpException?.Invoke(error);
        }

        public virtual void HandleError(string error)
        {
            this.K1TcpError?.Invoke(error);
        }
        

        public virtual void HandleInfo(string info)
        {
            this.K1TcpInfo?.Invoke(info);
        }

        public virtual void HandleDebug(string debug)
        {
            this.K1TcpDebug?.Invoke(debug);
        }

        public virtual void HandleOverFlow(string message)
        {
            this.K1TcpOverFlow?.Invoke(message);
        }

        /// <summary>
        /// The text is built only when K1TcpDebug has subscribers, and the token field is printed
        /// as *** instead of its value.
        /// </summary>
        protected void HandleDebugByRequestSync(K1X2Msg req, int timeout)
        {
            if (this.K1TcpDebug != null)
            {
                this.HandleDebug($"K1X2Client RequestSync K1X2Msg [PackType:{req.PackType} DestUrl:{req.DestUrl} PackId:{req.Sequence} PackLen:{req.PackLen} ReturnCode:{req.ReturnCode} Protocol:{req.Protocol} Service:{req.Service} FnUrl:{req.FnUrl} Token:*** Reference:{req.Reference}],syncTimeout:{timeout}");
            }
        }

        /// <summary>
        /// Same format as the synchronous variant except for the RequestAsync tag. The timeout is
        /// still labelled syncTimeout.
        /// </summary>
        protected void HandleDebugByRequestAsync(K1X2Msg req, int timeout)
        {
            if (this.K1TcpDebug != null)
            {
                this.HandleDebug($"K1X2Client RequestAsync K1X2Msg [PackType:{req.PackType} DestUrl:{req.DestUrl} PackId:{req.Sequence} PackLen:{req.PackLen} ReturnCode:{req.ReturnCode} Protocol:{req.Protocol} Service:{req.Service} FnUrl:{req.FnUrl} Token:*** Reference:{req.Reference}],syncTimeout:{timeout}");
            }
        }

        protected void HandleDebugByResponse(K1X2Msg msg)
        {
            if (this.K1TcpDebug != null)
            {
                this.HandleDebug($"K1X2Client Response K1X2Msg [PackType:{msg.PackType} DestUrl:{msg.DestUrl} PackId:{msg.Sequence} PackLen:{msg.PackLen} ReturnCode:{msg.ReturnCode} Protocol:{msg.Protocol} Service:{msg.Service} FnUrl:{msg.FnUrl} Token:*** Reference:{msg.Reference}]");
            }
        }

        protected void HandleDebugByPush(K1X2Msg msg)
        {
            if (this.K1TcpDebug != null)
            {
                this.HandleDebug($"K1X2Client Push K1X2Msg [PackType:{msg.PackType} DestUrl:{msg.DestUrl} PackId:{msg.Sequence} PackLen:{msg.PackLen} ReturnCode:{msg.ReturnCode} Protocol:{msg.Protocol} Service:{msg.Service} FnUrl:{msg.FnUrl} Token:*** Reference:{msg.Reference}]");
            }
        }

        protected void HandleDebugByX2mbSdk(string info)
        {
            if (this.K1TcpDebug != null)
            {
                this.HandleDebug($"K1X2Client PInvoke X2mbSdk {info}");
            }
        }

        protected void RaiseOnReConnectOutOfLimit()
        {
            // BeginInvoke runs each handler on another thread so subscribers cannot block the
            // reconnect path; it takes one target at a time.
            foreach (var handler in this.OnReConnectOutOfLimit?.GetInvocationList() ?? new Delegate[0])
            {
                ((OnReConnectOutOfLimit)handler).BeginInvoke(null, null);
            }
            // Set after the handlers have been started. From then on ReConnect refuses at its
            // first check.
            this.IsReConnectOutOfLimit = true;
        }

        #endregion

        /// <summary>
        /// 连接相关事件委托
        /// </summary>
        public delegate void DOnConnect(K1TcpClient tcpClient);
        public delegate void DOnDisconnect(K1TcpClient tcpClient);
        public delegate void DOnError(K1TcpClient tcpClient, K1SocketException ex);
        public delegate void DOnIncomingPacket(K1BaseMsg packet);

        /// <summary>
        /// 获取优化设置的键
        /// </summary>
        /// <returns></returns>
        protected string GetEnableOptimal()
        {
            // For example, serverName SERVER gives the SYSTEM key SERVER_EnableOptimal.
            return serverName + "_EnableOptimal";
        }

        /// <summary>
        /// 试图设置优化
        /// </summary>
        /// <param name="enableOptimal">是否开启优化</param>
        /// <returns></returns>
        public bool TrySetEnableOptimal(bool enableOptimal)
        {
            bool result = false;

            try
            {
                // Without a config path, nothing is changed and the method returns false.
                if (this.ServerCfg != null && !string.IsNullOrWhiteSpace(this.ServerCfg.ConfigFullPath))
                {
                    this.ServerCfg.EnableOptimal = enableOptimal;
                    K1IniHelper.Write("SYSTEM", GetEnableOptimal(), $"{enableOptimal}", this.ServerCfg.ConfigFullPath);
                    result = true;
                }
            }
            catch (Exception ex)
            {
                this.HandleError(ex);
            }
            return result;
        }
    }
}
