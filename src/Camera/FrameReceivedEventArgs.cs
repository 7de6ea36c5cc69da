using System;

namespace BelmeZa.Camera
{
    /// <summary>
    /// 图像接收事件参数
    /// </summary>
    /// <remarks>
    /// <para>功能说明:</para>
    /// <para>- 持有从SDK帧复制出的托管图像数据，帧释放后仍然有效</para>
    /// <para>参数说明:</para>
    /// <para>- PixelFormat、DataSize为源帧的像素格式和大小</para>
    /// <para>- IsMono8为true时ImageData为Mono8数据，否则为BGR8数据</para>
    /// </remarks>
    public class FrameReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// 图像数据
        /// </summary>
        public byte[] ImageData { get; private set; }

        /// <summary>
        /// 图像宽度
        /// </summary>
        public int Width { get; private set; }

        /// <summary>
        /// 图像高度
        /// </summary>
        public int Height { get; private set; }

        /// <summary>
        /// 源帧像素格式
        /// </summary>
        public uint PixelFormat { get; private set; }

        /// <summary>
        /// 源帧数据大小
        /// </summary>
        public uint DataSize { get; private set; }

        /// <summary>
        /// 图像数据的水平填充
        /// </summary>
        public uint PaddingX { get; private set; }

        /// <summary>
        /// 图像数据的垂直填充
        /// </summary>
        public uint PaddingY { get; private set; }

        /// <summary>
        /// 是否为Mono8数据
        /// </summary>
        public bool IsMono8 { get; private set; }

        public FrameReceivedEventArgs(byte[] imageData, int width, int height, uint pixelFormat, uint dataSize, uint paddingX, uint paddingY, bool isMono8)
        {
            ImageData = imageData;
            Width = width;
            Height = height;
            PixelFormat = pixelFormat;
            DataSize = dataSize;
            PaddingX = paddingX;
            PaddingY = paddingY;
            IsMono8 = isMono8;
        }
    }
}
