/*
 * Holds a group's actions after success; POST /upload stores one for every group, an empty one
 * when none is sent.
 */
using System.Collections.Generic;

namespace UploadData
{
    /// <summary>
    /// 文件组上传成功后的处理
    /// </summary>
    public class GroupValidData
    {
        public string GroupKey { get; set; }

        public bool IsDeleteUploadedFile { get; set; }

        public List<RequestData> UploadSuccessRequestData { get; set; }
    }
}
