/*
 * Event data with one flag, fixed by the constructor, telling whether the camera's connection is
 * up (true) or lost (false).
 */
using System;

namespace BelmeZa.Camera
{
    /// <summary>
    /// 设备连接状态变化事件参数
    /// </summary>
    public class CameraConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// 是否已连接
        /// </summary>
        public bool IsConnected { get; private set; }

        public CameraConnectionEventArgs(bool isConnected)
        {
            IsConnected = isConnected;
        }
    }
}
