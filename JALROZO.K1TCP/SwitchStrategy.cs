namespace JALROZO.K1TCP {
    /// <summary>
    /// 连接接主机策略
    /// 1.连接超时后，自动顺延手工指定
    /// 2.根据权重，权值越高，被连接的概率越大
    /// 3.不理睬
    /// </summary>
    public enum SwitchStrategy {
        /// <summary>
        /// None is 0, the enum default; ServerConfig explicitly defaults to Polling.
        /// </summary>
        None,
        Polling,
        Best,
    }
}
