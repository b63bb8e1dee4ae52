namespace JALROZO.K1TCP {
    /// <summary>
    /// K1的TCP通讯日志记录器
    /// </summary>
    public interface IK1TcpLogger {
        /// <summary>
        /// 记录信息
        /// </summary>
        /// <param name="info"></param>
        void LogInfo(string info);
        /// <summary>
        /// 记录错误
        /// </summary>
        /// <param name="error"></param>
        void LogError(string error);
    }
}
