/*
 * Writes one timestamped INFO line, using local time and a 24-hour clock, to the configured Trace
 * listeners.
 */
using System;
using System.Diagnostics;

namespace Torvoza.Core
{
    /// <summary>
    /// 日志
    /// </summary>
    public class LoggingService
    {
        /// <summary>
        /// 写一行信息日志
        /// </summary>
        public static void Info(string message)
        {
            Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " INFO " + message);
        }
    }
}
