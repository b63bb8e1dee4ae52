namespace JALROZO.K1TCP {
    /// <summary>
    /// 接收x2数据事件
    /// </summary>
    /// <param name="packet"></param>
    public delegate void OnIncomingK1X2Packet(K1X2Msg packet);
}
