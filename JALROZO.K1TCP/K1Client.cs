/*
 * Subscribes to the four K1TcpClient events in its constructor and only logs them. Connects and
 * disconnects are logged as info, errors with their error code, and incoming packets with their
 * payload as text.
 */
using System.Text;

namespace JALROZO.K1TCP
{
    public class K1Client : K1TcpClient
    {
        public K1Client()
        {
            OnConnect += OnConnectHandle;
            OnDisconnect += OnDisconnectHandle;
            OnIncomingPacket += OnIncomingPacketHandle;
            OnError += OnErrorHandle;
        }

        public void OnConnectHandle(K1TcpClient tcpClient)
        {
            K1TcpLoggerFactory.Logger.LogInfo("连接成功：");
        }

        public void OnDisconnectHandle(K1TcpClient tcpClient)
        {
            K1TcpLoggerFactory.Logger.LogInfo("连接已断开");
        }

        public void OnErrorHandle(K1TcpClient tcpClient, K1SocketException ex)
        {
            K1TcpLoggerFactory.Logger.LogError($"发生错误：{ex.ErrorCode}");
        }

        public void OnIncomingPacketHandle(K1BaseMsg packet)
        {
            // RawData is read as UTF-8 whatever the packet's Encrypt or Compress byte says.
            var msg = Encoding.UTF8.GetString(packet.RawData);//不处理编码问题
            K1TcpLoggerFactory.Logger.LogInfo($"收到数据：{msg}");
        }
    }
}
