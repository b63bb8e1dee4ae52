namespace JALROZO.K1TCP {
    /// <summary>
    /// 日志错误事件
    /// </summary>
    /// <param name="error"></param>
    public delegate void OnK1TcpErrorEventHandler(string error);
}
