/*
 * Per-group success flag; POST /upload adds one starting as true.
 */
namespace UploadData
{
    /// <summary>
    /// 文件组的上传状态
    /// </summary>
    public class GroupUploadState
    {
        public string GroupKey { get; set; }

        public bool IsUploadSuccess { get; set; }
    }
}
