using System;
using System.Collections.Generic;

namespace JALROZO.K1TCP {
    /// <summary>
    /// 数据处理器
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public interface IDataHandler<T> {

        /// <summary>
        /// 处理消息回调
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        void Handle(IEnumerable<T> data);

        /// <summary>
        /// 发生异常错误处理事件
        /// </summary>
        /// <param name="error"></param>
        void HandleError(Exception error);

        /// <summary>
        /// 错误消息处理事件
        /// </summary>
        /// <param name="error"></param>
        void HandleError(string error);

        /// <summary>
        /// 发生信息消息处理事件
        /// </summary>
        /// <param name="info"></param>
        void HandleInfo(string info);

        /// <summary>
        /// 发生跟踪消息处理事件
        /// </summary>
        /// <param name="debug"></param>
        void HandleDebug(string debug);

        /// <summary>
        /// 发生数据超标处理事件
        /// </summary>
        /// <param name="message"></param>
        void HandleOverFlow(string message);
    }
}
