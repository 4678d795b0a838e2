/*
 * Byte progress of one file; the tests expect group progress as summed current over summed total.
 */
namespace UploadData
{
    /// <summary>
    /// 正在上传的文件及其进度（字节）
    /// </summary>
    public class UploadingFile
    {
        public FileData FileData { get; set; }

        public long UploadingCurrentProgress { get; set; }

        public long UploadingTotalProgress { get; set; }
    }
}
