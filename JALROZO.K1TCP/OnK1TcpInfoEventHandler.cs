namespace JALROZO.K1TCP {
    /// <summary>
    /// 日志消息事件
    /// </summary>
    /// <param name="info"></param>
    public delegate void OnK1TcpInfoEventHandler(string info);
}
