/*
 * Provides one shared logger. It formats a timestamped line and, while holding a single lock,
 * writes it to the console, appends it to a file named after the category, or both. Bits of the
 * target mask choose which.
 */
using System;
using System.IO;

namespace SysLog
{
    /// <summary>
    /// 日志级别（ERR 与 ERROR 为同一级别）
    /// </summary>
    public enum LogLevel
    {
        INFO,
        WARN,
        ERROR,
        ERR = ERROR,
    }

    /// <summary>
    /// 系统日志：target 按位输出（1：控制台，4：文件 log/&lt;cate&gt;.log）
    /// </summary>
    public class SysLog
    {
        /// <summary>
        /// The constructor is private, so this instance is the only logger, and every caller shares
        /// its lock.
        /// </summary>
        public static readonly SysLog Instance = new SysLog();

        private readonly object m_lock = new object();                      // 多线程写日志互斥
        private readonly string m_log_dir = Path.Combine(AppContext.BaseDirectory, "log"); // 日志目录

        private SysLog() { }

        #region 输出日志 LogMulti(LogLevel level, string cate, string text, byte target, string flag)
        /// <summary>
        /// 输出日志
        /// </summary>
        /// <param name="level">日志级别</param>
        /// <param name="cate">日志类别</param>
        /// <param name="text">日志文本</param>
        /// <param name="target">日志目标（1：控制台，4：文件）</param>
        /// <param name="flag">日志标识</param>
        public void LogMulti(LogLevel level, string cate, string text, byte target, string flag)
        {
            // Fields run in this order: time with milliseconds, level, flag, category, then text.
            // A WARN call with flag "S" therefore contains "[WARN] [S] [<cate>] <text>" after the
            // time.
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] [{2}] [{3}] {4}", DateTime.Now, level, flag, cate, text);
            lock (m_lock)
            {
                // Bit 1 selects the console and bit 4 the file, so target 5 writes both and any
                // other bits are ignored.
                if ((target & 1) != 0)
                {
                    Console.WriteLine(line);
                }
                if ((target & 4) != 0)
                {
                    // The directory is created before each file write, so a missing log folder
                    // never blocks the append.
                    Directory.CreateDirectory(m_log_dir);
                    File.AppendAllText(Path.Combine(m_log_dir, cate + ".log"), line + Environment.NewLine);
                }
            }
        }
        #endregion
    }
}
