using System;

namespace JALROZO.K1TCP {
    /// <summary>
    /// 异常事件
    /// </summary>
    /// <param name="ex"></param>
    public delegate void OnK1TcpExceptionEventHandler(Exception ex);
}
