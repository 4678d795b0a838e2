/*
 * Holds a group's failure and cancel actions; POST /upload stores one for every group, an empty
 * one when none is sent.
 */
using System.Collections.Generic;

namespace UploadData
{
    /// <summary>
    /// 文件组上传失败或取消时的处理
    /// </summary>
    public class GroupInvalidData
    {
        public string GroupKey { get; set; }

        public bool NeedRetryUpload { get; set; }

        public List<RequestData> UploadFailedRequestData { get; set; }

        public List<RequestData> CancelUploadRequestData { get; set; }
    }
}
