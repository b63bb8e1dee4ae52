namespace JALROZO.K1TCP {
    /// <summary>
    /// 切换IP连接成功之后的处理器
    /// </summary>
    /// <param name="ip"></param>
    /// <param name="port"></param>
    public delegate void OnSwicthIpConnected(string ip,int port);
}
