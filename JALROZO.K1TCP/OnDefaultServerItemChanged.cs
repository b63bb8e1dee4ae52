namespace JALROZO.K1TCP {
    /// <summary>
    /// 节点变化委派
    /// </summary>
    public delegate void OnDefaultServerItemChanged(ServerItem serverItem);
}
