namespace BelmeZa.Camera
{
    /// <summary>
    /// 相机设备信息
    /// </summary>
    /// <remarks>
    /// <para>功能说明:</para>
    /// <para>- 由设备枚举或打开后的相机属性填充</para>
    /// </remarks>
    public class CameraDeviceInfo
    {
        /// <summary>
        /// 设备索引
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// 序列号
        /// </summary>
        public string SerialNumber { get; set; } = string.Empty;

        /// <summary>
        /// 型号名称
        /// </summary>
        public string ModelName { get; set; } = string.Empty;

        /// <summary>
        /// 厂商名称
        /// </summary>
        public string ManufacturerName { get; set; } = string.Empty;

        /// <summary>
        /// 相机Key
        /// </summary>
        public string CameraKey { get; set; } = string.Empty;

        /// <summary>
        /// 接口类型(GigE、USB3、Unknown)
        /// </summary>
        public string InterfaceType { get; set; } = string.Empty;

        /// <summary>
        /// 用户自定义名称
        /// </summary>
        public string UserID { get; set; } = string.Empty;

        /// <summary>
        /// IP地址(仅GigE)
        /// </summary>
        public string IpAddress { get; set; } = string.Empty;

        /// <summary>
        /// 显示名称(型号与序列号)
        /// </summary>
        public string DisplayName
        {
            get { return string.Format("{0} ({1})", ModelName, SerialNumber); }
        }
    }
}
