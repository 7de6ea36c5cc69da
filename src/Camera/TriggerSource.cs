namespace BelmeZa.Camera
{
    /// <summary>
    /// 触发源
    /// </summary>
    public enum TriggerSource
    {
        /// <summary>
        /// 软触发
        /// </summary>
        Software,

        /// <summary>
        /// 硬触发 Line0
        /// </summary>
        Line0,

        /// <summary>
        /// 硬触发 Line1
        /// </summary>
        Line1,

        /// <summary>
        /// 硬触发 Line2
        /// </summary>
        Line2,

        /// <summary>
        /// 计数器输出
        /// </summary>
        CounterOut
    }
}
