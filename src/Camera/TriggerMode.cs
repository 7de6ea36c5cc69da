namespace BelmeZa.Camera
{
    /// <summary>
    /// 触发模式
    /// </summary>
    public enum TriggerMode
    {
        /// <summary>
        /// 连续取流(关闭触发)
        /// </summary>
        Continuous,

        /// <summary>
        /// 触发取流
        /// </summary>
        Trigger
    }
}
