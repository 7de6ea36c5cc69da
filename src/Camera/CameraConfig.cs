namespace BelmeZa.Camera
{
    /// <summary>
    /// 相机配置
    /// </summary>
    /// <remarks>
    /// <para>功能说明:</para>
    /// <para>- 由ObsafenCamera.ApplyConfig一次性写入相机</para>
    /// <para>参数说明:</para>
    /// <para>- Width、Height为0时不修改ROI</para>
    /// <para>- 像素合并为1时不修改Binning</para>
    /// </remarks>
    public class CameraConfig
    {
        /// <summary>
        /// ROI宽度，0表示不修改
        /// </summary>
        public int Width { get; set; } = 0;

        /// <summary>
        /// ROI高度，0表示不修改
        /// </summary>
        public int Height { get; set; } = 0;

        /// <summary>
        /// ROI水平偏移
        /// </summary>
        public int OffsetX { get; set; } = 0;

        /// <summary>
        /// ROI垂直偏移
        /// </summary>
        public int OffsetY { get; set; } = 0;

        /// <summary>
        /// 水平像素合并
        /// </summary>
        public int BinningHorizontal { get; set; } = 1;

        /// <summary>
        /// 垂直像素合并
        /// </summary>
        public int BinningVertical { get; set; } = 1;

        /// <summary>
        /// 是否自动曝光
        /// </summary>
        public bool AutoExposure { get; set; } = false;

        /// <summary>
        /// 曝光时间(us)，自动曝光时为曝光上限
        /// </summary>
        public double ExposureTime { get; set; } = 10000;

        /// <summary>
        /// 自动曝光/自动增益的目标亮度
        /// </summary>
        public double TargetBrightness { get; set; } = 128;

        /// <summary>
        /// 是否自动增益
        /// </summary>
        public bool AutoGain { get; set; } = false;

        /// <summary>
        /// 增益
        /// </summary>
        public double Gain { get; set; } = 0;

        /// <summary>
        /// 触发模式
        /// </summary>
        public TriggerMode TriggerMode { get; set; } = TriggerMode.Continuous;

        /// <summary>
        /// 触发源
        /// </summary>
        public TriggerSource TriggerSource { get; set; } = TriggerSource.Software;

        /// <summary>
        /// 取流缓存个数
        /// </summary>
        public uint BufferCount { get; set; } = 8;

        public override string ToString()
        {
            return string.Format("ROI={0}x{1}+({2},{3}), Binning={4}x{5}, 曝光={6}{7}, 增益={8}{9}, 触发={10}/{11}, 缓存={12}",
                Width, Height, OffsetX, OffsetY, BinningHorizontal, BinningVertical,
                ExposureTime, AutoExposure ? "(自动)" : "", Gain, AutoGain ? "(自动)" : "",
                TriggerMode, TriggerSource, BufferCount);
        }
    }
}
