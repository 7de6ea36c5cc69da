/*
 * Event data for a grab stream failure: an error code and a message, both set once by the
 * constructor and stored as given, a null message included.
 */
using System;

namespace BelmeZa.Camera
{
    /// <summary>
    /// 取流异常事件参数
    /// </summary>
    public class CameraStreamErrorEventArgs : EventArgs
    {
        /// <summary>
        /// 错误码
        /// </summary>
        public int ErrorCode { get; private set; }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string Message { get; private set; }

        public CameraStreamErrorEventArgs(int errorCode, string message)
        {
            ErrorCode = errorCode;
            Message = message;
        }
    }
}
