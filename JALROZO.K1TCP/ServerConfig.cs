using System.Collections.Generic;
using System.Text;

namespace JALROZO.K1TCP {
    /// <summary>
    /// 服务器配置
    /// </summary>
    public class ServerConfig {

        /// <summary>
        /// 配置文件全路径
        /// </summary>
        public string ConfigFullPath { get; set; }

        /// <summary>
        /// 批量读取数量
        /// </summary>
        public int BatchCount { get; set; } = 5000;

        /// <summary>
        /// 最大未处理队列数量
        /// 当超过该设置量时，将重置未处理消息队列，默认为int.MaxValue
        /// </summary>
        public int MaxUnhandle { get; set; } = int.MaxValue;

        /// <summary>
        /// 异步超时时间 单位毫秒  默认30000
        /// </summary>
        public int AsyncTimeout { get; set; } = 30 * 1000;

        /// <summary>
        /// 同步超时时间 单位毫秒 默认30000
        /// </summary>
        public int SyncTimeout { get; set; } = 30 * 1000;

        /// <summary>
        /// 接收到最小等待时间 单位毫秒 
        /// </summary>
        public int MinWaitTime { get; set; }
        /// <summary>
        /// 是否开启心跳 true  false
        /// </summary>
        public bool EnableHeartbeat { get; set; } = true;

        /// <summary>
        /// 心跳等待时间， 单位毫秒 默认2000
        /// </summary>
        public int HeartbeatWaitTime { get; set; } = 2 * 1000;
        /// <summary>
        /// 加密类型 0 无加密 1 AES加密 2 国密加密 3 AES0+国密加密 4 AES0+国密SM4加密
        /// </summary>
        public int EncryptType { get; set; } = 0;
        /// <summary>
        /// 是否高可用 true  false
        /// </summary>
        public bool EnableReConnect { get; set; } = true;

        /// <summary>
        /// 重连等待时间 2s
        /// </summary>
        public int ReconnWaitTime { get; set; } = 2 * 1000;

        /// <summary>
        /// 最大重连次数，用于高可用
        /// </summary>
        public int MaxReConnTimes { get; set; } = 10;

        /// <summary>
        /// 日志输出目录
        /// </summary>
        public string LogPath { get; set; } = ".\\Local\\Log";

        /// <summary>
        /// 日志启用级别 Close, ERROR, INFO, DEBUG
        /// </summary>
        public string LogLevel { get; set; } = "INFO";

        

        /// <summary>
        /// 是否启用追踪TraceID true 使用，false 不启用
        /// </summary>
        public bool EnableTraceId { get; set; } = false;

        /// <summary>
        /// 许可有效性判断证书路径
        /// </summary>

        public string CertFilePath { get; set; } = ".\\Certs\\jalradex.lic";


        /// <summary>
        /// 是否启用访问授权鉴权
        /// </summary>
        public bool EnableAccessAuth { get; set; } = false;

        /// <summary>
        /// 访问授权证书，如果不启用鉴权，则无需设置
        /// </summary>
        public string AccessCertFilePath { get; set; } = ".\\Certs\\jalradexAccess.pem";

       

        /// <summary>
        /// IP列表节点
        /// </summary>
        public List<ServerItem> HostAddress { get; set; } = new List<ServerItem>();

        /// <summary>
        /// 切换策略，在客户端连接超时时默认切换到下一个服务器
        /// 如果不指定，则根据权重连接，权重大，弹性大
        /// </summary>
        public SwitchStrategy Strategy { get; set; } = SwitchStrategy.Polling;

        /// <summary>
        /// 切换时间默认3000毫秒
        /// </summary>
        public int SwitchTime { get; set; } = 3000;


        /// <summary>
        /// 重连失败切换时间，默认3000毫秒
        /// </summary>
        public int ReConnectFailSwitchTime { get; set; } = 3000;


        /// <summary>
        /// 最大连接尝试失败次数，默认10次
        /// </summary>
        public int MaxSwitchTimes { get; set; } = 10;

        /// <summary>
        /// 启用优选，默认不启用 false
        /// </summary>
        public bool EnableOptimal { get; set; } = false;

        /// <summary>
        /// 主机数量，几个并行监听线程nHost
        /// </summary>
        public int HostNum { get; set; }

        /// <summary>
        /// 最终选定区号nState
        /// </summary>
        public int LastNum { get; set; }

        /// <summary>
        /// 服务器IP
        /// </summary>
        public string Ip { get; set; }
        /// <summary>
        /// 服务器端口
        /// </summary>
        public int Port { get; set; }


        /// <summary>
        /// 消息编码
        /// </summary>
        public Encoding Encoding { get; set; } = Encoding.UTF8;

        /// <summary>
        /// 连接超时时间 单位毫秒
        /// </summary>
        public int ConnTimeOut { get; set; }

        /// <summary>
        /// 最大丢掉心跳次数
        /// </summary>
        public int MaxLostHeartbeat { get; set; } = -1;


        /// <summary>
        /// 设置发送缓冲区大小
        /// </summary>
        public int SendBufferSize { get; set; } = -1;

        /// <summary>
        /// 设置接收缓冲区大小
        /// </summary>
        public int ReceiveBufferSize { get; set; } = -1;

        /// <summary>
        /// 设置发送超时时间
        /// </summary>
        public int SendTimeout { get; set; } = -1;

        /// <summary>
        /// 设置接收超时时间
        /// </summary>
        public int ReceiveTimeout { get; set; } = -1;

        /// <summary>
        /// 设置保持连接开启情况下的保活时间
        /// </summary>
        public int KeepLiveIdle { get; set; } = -1;


        /// <summary>
        /// 设置保持连接开启情况下保活探测间隔时间
        /// </summary>
        public int KeepLiveInterval { get; set; } = -1;


        /// <summary>
        /// 在系统判断为连接错误前，可以发送的保活探测作为重发的次数
        /// </summary>
        public int KeepLiveCount { get; set; } = -1;


        /// <summary>
        /// 是否开启长连接 true false
        /// </summary>
        public bool EnableKeepLive { get; set; }
        /// <summary>
        /// 压缩数据 1 压缩 0 不压缩
        /// </summary>
        public int Compress { get; set; } = 0;
    }
}
