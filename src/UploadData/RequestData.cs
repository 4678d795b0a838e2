namespace UploadData
{
    /// <summary>
    /// 文件组上传成功、失败或取消时发给服务器的一条请求
    /// </summary>
    public class RequestData
    {
        public string Url { get; set; }

        public string Body { get; set; }

        public int Order { get; set; }

        /// <summary>
        /// 失败时终止之后的请求
        /// </summary>
        public bool MustOrderExecution { get; set; }

        /// <summary>
        /// 已成功发送
        /// </summary>
        public bool HasRequest { get; set; }
    }
}
