/*
 * Holds one static logger that the library writes to. By default it drops info messages and prints
 * errors to the console; assigning Logger replaces it.
 */
using System;

namespace JALROZO.K1TCP
{
    [Obsolete("建议使用OnK1TcpEventHandler代替")]
    public sealed class K1TcpLoggerFactory
    {
        private static IK1TcpLogger logger = new DefaultK1TcpLogger();

        public static IK1TcpLogger Logger
        {
            get
            {
                return logger;
            }
            set
            {
                logger = value;
            }
        }
    }

    internal class DefaultK1TcpLogger : IK1TcpLogger
    {
        public void LogInfo(string info)
        {
            //默认不处理
        }

        public void LogError(string error)
        {
            Console.WriteLine(error);
        }
    }
}
