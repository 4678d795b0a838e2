/*
 * Describes one file to upload; POST /upload overwrites GroupKey with the key of the group it came
 * in.
 */
namespace UploadData
{
    /// <summary>
    /// 待上传的单个文件
    /// </summary>
    public class FileData
    {
        public string Code { get; set; }

        public string GroupKey { get; set; }

        public string FilePath { get; set; }

        /// <summary>
        /// 文件上传结果的通知地址
        /// </summary>
        public string UploadResultUrl { get; set; }
    }
}
