namespace JALROZO.K1TCP {
    /// <summary>
    /// 接收数据量超过规定最大值事件
    /// </summary>
    /// <param name="message"></param>
    public delegate void OnK1TcpDataOverFlowEventHandler(string message);
    
}
