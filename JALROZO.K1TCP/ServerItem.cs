using System;

namespace JALROZO.K1TCP {
    /// <summary>
    /// 地址列表服务器节点对象
    /// </summary>
    public class ServerItem {
        /// <summary>
        /// 次序序号
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// 服务器名称
        /// </summary>
        public string ServerName { get; set; }

        /// <summary>
        /// IP
        /// </summary>
        public string IP { get; set; }

        /// <summary>
        /// 端口
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// 在连接中
        /// </summary>
        public string State { get; set; }

        /// <summary>
        /// 是否默认
        /// </summary>
        public bool IsDefault { get; set; } = false;

        /// <summary>
        /// 延时
        /// </summary>
        public int Latecy { get; set; } = -1;

        /// <summary>
        /// 主机配置是否一样
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj) {
            var serverItem = obj as ServerItem;
            if (serverItem != null) {
                // Equality uses only IP, Port and ServerName, so items differing only in Index,
                // State, IsDefault or Latecy count as equal.
                return serverItem.IP == IP && serverItem.Port == Port && serverItem.ServerName == ServerName;
            }
            // A null or non-ServerItem argument is never equal.
            return false;
        }

        /// <summary>
        /// 主机配置的哈希算法
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode() {
            // Hashes the same three fields as Equals, with a null string counted as 0, so equal
            // items hash alike.
            return (IP?.GetHashCode() ?? 0) ^ (ServerName?.GetHashCode() ?? 0) ^ Port.GetHashCode();
        }
    }
}
