/*
 * Builds a ServerConfig from K1TCP.ini in the application base directory. The SYSTEM section gives
 * heartbeat and connection settings. The serverName section gives the host count, the last used
 * host number and that host's IP and port.
 */
using System;
using System.IO;

namespace JALROZO.K1TCP
{
    /// <summary>
    /// K1TCP公共类
    /// </summary>
    internal class K1TCPHelper
    {
        /// <summary>
        /// 获取配置
        /// </summary>
        /// <param name="serverName"></param>
        /// <returns></returns>
        internal static ServerConfig GetConfig(string serverName)
        {
            ServerConfig serverConf = new ServerConfig
            {
                ConfigFullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "K1TCP.ini")
            };
            // K1IniHelper.Read throws if the file is missing, and a value that is not boolean or
            // numeric makes the conversion throw.
            serverConf.EnableHeartbeat = Convert.ToBoolean(K1IniHelper.Read("SYSTEM", "EnableHeartbeat", "true", serverConf.ConfigFullPath));

            serverConf.ConnTimeOut = int.Parse(K1IniHelper.Read("SYSTEM", "ConnTimeOut", "5000", serverConf.ConfigFullPath));//连接超时
            serverConf.ReconnWaitTime = int.Parse(K1IniHelper.Read("SYSTEM", "ReconWaitTime", "5000", serverConf.ConfigFullPath));//重连的间隔
            serverConf.MaxReConnTimes = int.Parse(K1IniHelper.Read("SYSTEM", "MaxReConnTimes", "10", serverConf.ConfigFullPath));//最大重连次数

            serverConf.HostNum = int.Parse(K1IniHelper.Read(serverName, "ServerNum", "1", serverConf.ConfigFullPath));//配置IP数量
            serverConf.LastNum = int.Parse(K1IniHelper.Read(serverName, "LastNum", "1", serverConf.ConfigFullPath));//上次可用编号
            // The host is chosen by LastNum: LastNum 2 reads IP2 and Port2. A missing IP gives an
            // empty string and a missing port gives 8000.
            serverConf.Ip = K1IniHelper.Read(serverName, "IP" + serverConf.LastNum, "", serverConf.ConfigFullPath);//IP
            serverConf.Port = int.Parse(K1IniHelper.Read(serverName, "Port" + serverConf.LastNum, "8000", serverConf.ConfigFullPath));//端口

            return serverConf;
        }
    }
}
