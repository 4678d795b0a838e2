/*
 * Resolves the service's data folder, named Log under the application base directory, and the log
 * file and per-queue JSON files kept inside it.
 */
using System;
using System.IO;

namespace UploadService.Business
{
    /// <summary>
    /// 数据目录（程序目录下的 Log）及其中每个队列的 JSON 文件
    /// </summary>
    public static class LogPaths
    {
        /// <summary>
        /// Evaluated once, on first use of the class; CreateDirectory leaves an existing folder and
        /// its files as they are, so saved queues survive a restart.
        /// </summary>
        public static string Folder { get; } =
            Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Log")).FullName;

        public static string LogFile => Path.Combine(Folder, "Upload.log");

        public static string WaittingData => Path.Combine(Folder, "WaittingData.json");

        public static string SuccessData => Path.Combine(Folder, "SuccessData.json");

        public static string FailedData => Path.Combine(Folder, "FailedData.json");

        public static string RetryData => Path.Combine(Folder, "RetryData.json");

        public static string SuccessUrls => Path.Combine(Folder, "SuccessUrls.json");

        public static string FailedUrls => Path.Combine(Folder, "FailedUrls.json");

        public static string GroupUploadResult => Path.Combine(Folder, "GroupUploadResult.json");
    }
}
