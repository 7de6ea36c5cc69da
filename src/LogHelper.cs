using System;
using System.Diagnostics;

namespace BelmeZa
{
    /// <summary>
    /// 日志助手类
    /// </summary>
    /// <remarks>
    /// <para>功能说明:</para>
    /// <para>- 统一的日志输出接口，用于Trace和控制台输出</para>
    /// <para>- 支持日志级别分级输出（Debug、Info、Warning、Error）</para>
    /// <para>- 提供便捷的日志输出方法</para>
    /// <para>用于BelmeZa类库的日志输出</para>
    /// </remarks>
    public static class LogHelper
    {
        /// <summary>
        /// 是否启用控制台直接输出
        /// </summary>
        /// <remarks>
        /// <para>功能说明:</para>
        /// <para>- 控制是否使用Console.WriteLine直接输出到控制台。</para>
        /// <para>参数说明:</para>
        /// <para>- 默认: false</para>
        /// </remarks>
        public static bool EnableConsoleOutput { get; set; } = false;

        /// <summary>
        /// 是否启用文件日志输出
        /// </summary>
        /// <remarks>
        /// <para>参数说明:</para>
        /// <para>- 默认: true</para>
        /// </remarks>
        public static bool EnableFileOutput { get; set; } = true;

        /// <summary>
        /// 最小日志级别
        /// </summary>
        /// <remarks>
        /// <para>功能说明:</para>
        /// <para>- 只有大于等于此级别的日志才会被输出。</para>
        /// <para>参数说明:</para>
        /// <para>- 默认: Info</para>
        /// </remarks>
        public static LogLevel MinLogLevel { get; set; } = LogLevel.Info;

        /// <summary>
        /// 输出信息日志
        /// </summary>
        /// <param name="message">日志消息内容</param>
        /// <remarks>
        /// <para>功能说明:</para>
        /// <para>- 输出信息日志，用于关键操作、状态变更等信息</para>
        /// <para>参数说明:</para>
        /// <para>- message: 需要输出的日志消息内容</para>
        /// <para>整体备注:</para>
        /// <para>- 信息日志用于记录程序正常运行状态</para>
        /// </remarks>
        public static void LogInfo(string message)
        {
            // Filtering relies on the LogLevel enum order: a higher MinLogLevel suppresses Info,
            // so Warning or Error as the minimum hides this call.
            if (MinLogLevel > LogLevel.Info)
                return;
            // Each line carries a bracketed level tag and a millisecond clock time, for example
            // "[INFO] 14:03:07.125 message", with no date part.
            string consoleMsg = $"[INFO] {DateTime.Now:HH:mm:ss.fff} {message}";
            // Trace output is written only while EnableFileOutput is on.
            if (EnableFileOutput)
                Trace.WriteLine(consoleMsg);
            // The console copy is extra to Trace, so with EnableConsoleOutput on, an attached
            // console listener can show a message twice.
            if (EnableConsoleOutput)
                Console.WriteLine(consoleMsg);
        }

        /// <summary>
        /// 输出警告日志
        /// </summary>
        /// <param name="message">警告消息内容</param>
        /// <remarks>
        /// <para>功能说明:</para>
        /// <para>- 向Trace（及可选的控制台）输出警告日志信息，用于提示潜在问题</para>
        /// <para>参数说明:</para>
        /// <para>- message: 需要输出的警告消息内容</para>
        /// <para>整体备注:</para>
        /// <para>- 警告日志不会中断程序执行，但提示可能存在问题</para>
        /// </remarks>
        public static void LogWarning(string message)
        {
            // Only a MinLogLevel above Warning suppresses warnings; Debug and Info minimums both
            // let them through.
            if (MinLogLevel > LogLevel.Warning)
                return;
            string consoleMsg = $"[WARN] {DateTime.Now:HH:mm:ss.fff} {message}";
            if (EnableFileOutput)
                Trace.WriteLine(consoleMsg);
            if (EnableConsoleOutput)
                Console.WriteLine(consoleMsg);
        }

        /// <summary>
        /// 输出错误日志
        /// </summary>
        /// <param name="message">错误消息内容</param>
        /// <remarks>
        /// <para>功能说明:</para>
        /// <para>- 向Trace（及可选的控制台）输出错误日志信息，用于记录程序运行时的错误</para>
        /// <para>参数说明:</para>
        /// <para>- message: 需要输出的错误消息内容</para>
        /// <para>整体备注:</para>
        /// <para>- 错误日志应该包含足够的上下文信息，便于故障诊断</para>
        /// </remarks>
        public static void LogError(string message)
        {
            // Errors are never filtered by MinLogLevel, so they appear at every level setting.
            string consoleMsg = $"[ERROR] {DateTime.Now:HH:mm:ss.fff} {message}";
            if (EnableFileOutput)
                Trace.WriteLine(consoleMsg);
            if (EnableConsoleOutput)
                Console.WriteLine(consoleMsg);
        }

        /// <summary>
        /// 记录异常日志
        /// </summary>
        /// <param name="message">错误消息</param>
        /// <param name="ex">异常对象</param>
        /// <remarks>
        /// <para>功能说明:</para>
        /// <para>- 记录错误信息和异常消息</para>
        /// <para>参数说明:</para>
        /// <para>- message: 错误消息描述</para>
        /// <para>- ex: 异常对象</para>
        /// <para>整体备注:</para>
        /// <para>- 建议在catch块中使用此方法记录异常信息</para>
        /// </remarks>
        public static void LogError(string message, Exception ex)
        {
            // Only ex.Message is written, so no stack trace or inner exception reaches the log; a
            // null ex throws here.
            string consoleMsg = $"[ERROR] {DateTime.Now:HH:mm:ss.fff} {message} - {ex.Message}";
            if (EnableFileOutput)
                Trace.WriteLine(consoleMsg);
            if (EnableConsoleOutput)
                Console.WriteLine(consoleMsg);
        }

        /// <summary>
        /// 输出调试日志
        /// </summary>
        /// <param name="message">调试消息内容</param>
        /// <remarks>
        /// <para>功能说明:</para>
        /// <para>- 向Trace（及可选的控制台）输出调试日志信息，用于开发阶段的程序调试</para>
        /// <para>参数说明:</para>
        /// <para>- message: 需要输出的调试消息内容</para>
        /// </remarks>
        public static void LogDebug(string message)
        {
            // Debug messages appear only when MinLogLevel is lowered to Debug, since the default
            // Info filters them out.
            if (MinLogLevel > LogLevel.Debug)
                return;
            string consoleMsg = $"[DEBUG] {DateTime.Now:HH:mm:ss.fff} {message}";
            if (EnableFileOutput)
                Trace.WriteLine(consoleMsg);
            if (EnableConsoleOutput)
                Console.WriteLine(consoleMsg);
        }
    }
}
