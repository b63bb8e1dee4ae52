namespace JALROZO.K1TCP {
    /// <summary>
    /// 日志消息跟踪事件
    /// </summary>
    /// <param name="debug"></param>
    public delegate void OnK1TcpDebugEventHandler(string debug);
}
