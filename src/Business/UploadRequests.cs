/*
 * Asks the education server at EduHost for one file's upload targets; a failed reply becomes a
 * logged error and null.
 */
using System.IO;
using System.Threading.Tasks;
using Cvte.Net.WebServices;
using UploadData;

namespace UploadService.Business
{
    /// <summary>
    /// 教育服务器的请求
    /// </summary>
    public static class UploadRequests
    {
        /// <summary>
        /// 教育服务器地址
        /// </summary>
        public static string EduHost { get; set; }

        /// <summary>
        /// 获取云存储文件上传信息，失败时返回 null
        /// </summary>
        public static async Task<UploadInfoResponse> GetFileUploadInfo(FileData file)
        {
            // FileInfo.Length throws FileNotFoundException for a missing file, so the returned
            // task then faults before anything is sent.
            var request = new UploadInfoRequest
            {
                Url = "upload/info",
                Code = file.Code,
                FileName = Path.GetFileName(file.FilePath),
                FileSize = new FileInfo(file.FilePath).Length
            };
            // A new WebService is created on each call, so a changed EduHost takes effect on the
            // next request.
            var response = await new WebService { Host = EduHost }.PostAsync<UploadInfoResponse>(request);
            if (response.Success)
                return response;
            Logger.Error(file.GroupKey, $"获取文件{file.FilePath}的上传信息失败：{response.Message}");
            return null;
        }
    }
}
