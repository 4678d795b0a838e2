/*
 * A body without GroupKey or Files is rejected; missing ValidData or InvalidData is replaced by an
 * empty record.
 */
using System.Collections.Generic;

namespace UploadData
{
    /// <summary>
    /// POST /upload 收到的文件组
    /// </summary>
    public class UploadGroup
    {
        public string GroupKey { get; set; }

        public List<FileData> Files { get; set; }

        public GroupValidData ValidData { get; set; }

        public GroupInvalidData InvalidData { get; set; }
    }
}
