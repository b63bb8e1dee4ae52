namespace JALROZO.K1TCP {
    /// <summary>
    /// 重连超出限制事件
    /// </summary>
    public delegate void OnReConnectOutOfLimit();
}
