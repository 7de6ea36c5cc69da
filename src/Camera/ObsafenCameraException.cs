using System;

namespace BelmeZa.Camera
{
    /// <summary>
    /// 相机异常类
    /// </summary>
    /// <remarks>
    /// <para>参数说明:</para>
    /// <para>- ErrorCode: SDK返回的错误码，库自身的错误为-1</para>
    /// </remarks>
    public class ObsafenCameraException : Exception
    {
        /// <summary>
        /// 错误码
        /// </summary>
        public int ErrorCode { get; private set; }

        public ObsafenCameraException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
