namespace JALROZO.K1TCP {
    /// <summary>
    /// 切换IP连接中
    /// 1，返回true 停止
    /// 2，返回false，继续
    /// </summary>
    /// <param name="ip"></param>
    /// <param name="port"></param>
    /// <returns></returns>
    public delegate bool OnSwicthIpConnecting(string ip,int port);
}
