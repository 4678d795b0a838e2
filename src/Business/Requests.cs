/*
 * Request and response shapes for calls to the education server; each request derives from
 * WebServiceRequest and is paired with its own response type, most of which add no fields.
 */
using System.Collections.Generic;
using Cvte.Net.WebServices;

namespace UploadService.Business
{
    /// <summary>
    /// 文件组上传成功通知：Body 是客户端给出的内容
    /// </summary>
    public class ValidRequest : WebServiceRequest
    {
        public string Body { get; set; }
    }

    public class ValidResponse : WebServiceResponse
    {
    }

    /// <summary>
    /// 文件组上传失败通知
    /// </summary>
    public class InvalidRequest : WebServiceRequest
    {
        public string Body { get; set; }
    }

    public class InvalidResponse : WebServiceResponse
    {
    }

    /// <summary>
    /// 取消上传通知
    /// </summary>
    public class CancelRequest : WebServiceRequest
    {
        public string Body { get; set; }
    }

    public class CancelResponse : WebServiceResponse
    {
    }

    /// <summary>
    /// 单个文件的上传结果
    /// </summary>
    public class UploadResultRequest : WebServiceRequest
    {
        /// <summary>
        /// Taken from FileData.Code; the tests expect it to be posted with IsSucceed to the file's
        /// UploadResultUrl.
        /// </summary>
        public string Code { get; set; }

        public bool IsSucceed { get; set; }
    }

    public class UploadResultResponse : WebServiceResponse
    {
    }

    /// <summary>
    /// 获取云存储文件上传信息
    /// </summary>
    public class UploadInfoRequest : WebServiceRequest
    {
        public string Code { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// Size in bytes, which UploadRequests.GetFileUploadInfo reads from the file on disk when
        /// it builds the request.
        /// </summary>
        public long FileSize { get; set; }
    }

    public class UploadInfoResponse : WebServiceResponse
    {
        /// <summary>
        /// Upload targets for one file, each carrying the URL plus the form fields and headers to
        /// send with it.
        /// </summary>
        public List<PolicyEntry> PolicyList { get; set; }
    }

    /// <summary>
    /// 一个上传地址及其表单字段和请求头
    /// </summary>
    public class PolicyEntry
    {
        public string UploadUrl { get; set; }

        public Dictionary<string, string> FormFields { get; set; }

        public Dictionary<string, string> HeaderFields { get; set; }
    }
}
