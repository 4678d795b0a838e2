/*
 * Writes each message as one timestamped line to the console and appends the same line to
 * LogPaths.LogFile.
 */
using System;
using System.IO;

namespace UploadService.Business
{
    /// <summary>
    /// 日志：写到控制台，并追加到数据目录中的日志文件
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Serialises writes so that lines from concurrent callers never interleave with each
        /// other.
        /// </summary>
        private static readonly object Locker = new object();

        public static void Info(string message)
        {
            Write("INFO", null, message);
        }

        public static void Error(string message)
        {
            Write("ERROR", null, message);
        }

        public static void Error(string groupKey, string message)
        {
            Write("ERROR", groupKey, message);
        }

        private static void Write(string level, string groupKey, string message)
        {
            // With key g1 the line is the time in milliseconds, [ERROR], [g1], then the message;
            // with a null key the [g1] part is left out.
            var line = groupKey == null
                ? $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}"
                : $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{groupKey}] {message}";
            lock (Locker)
            {
                Console.WriteLine(line);
                File.AppendAllText(LogPaths.LogFile, line + Environment.NewLine);
            }
        }
    }
}
