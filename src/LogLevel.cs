namespace BelmeZa
{
    /// <summary>
    /// 日志级别
    /// </summary>
    /// <remarks>
    /// <para>功能说明:</para>
    /// <para>- 按严重程度由低到高排列，LogHelper按此顺序过滤日志</para>
    /// </remarks>
    public enum LogLevel
    {
        /// <summary>
        /// 调试
        /// </summary>
        Debug,

        /// <summary>
        /// 信息
        /// </summary>
        Info,

        /// <summary>
        /// 警告
        /// </summary>
        Warning,

        /// <summary>
        /// 错误
        /// </summary>
        Error
    }
}
