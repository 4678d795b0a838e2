// Stand-in for the maker's cloud storage upload library, which can't be had here: a small working
// replacement with only the members this project calls. It uploads a file as multipart/form-data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Cvte.Net.Http;

namespace Cvte.Net.Http
{
    public class CStoreUploadFileRequest
    {
        public string Url { get; set; }

        public Dictionary<string, string> FormFields { get; set; }

        public Dictionary<string, string> HeaderFields { get; set; }

        public string Hash { get; set; }
    }

    public class UploadProgress
    {
        /// <summary>
        /// Bytes of the file sent so far.
        /// </summary>
        public long CurrentProgress { get; set; }
    }
}

namespace Cvte.Net.WebServices.CStoreUpload
{
    public class CStoreUploadService
    {
        /// <summary>
        /// POSTs the file to request.Url: each FormFields entry a field, Hash the field "hash", the
        /// file the part "file", HeaderFields as headers. Never throws.
        /// </summary>
        public async Task<WebServiceResponse> UploadFileAsync(string filePath, CStoreUploadFileRequest request,
            IProgress<UploadProgress> progress)
        {
            try
            {
                using var form = new MultipartFormDataContent();
                foreach (var field in request.FormFields ?? new Dictionary<string, string>())
                {
                    form.Add(new StringContent(field.Value), field.Key);
                }
                form.Add(new StringContent(request.Hash), "hash");
                form.Add(new ProgressFileContent(filePath, progress), "file", Path.GetFileName(filePath));
                using var message = new HttpRequestMessage(HttpMethod.Post, request.Url) { Content = form };
                foreach (var header in request.HeaderFields ?? new Dictionary<string, string>())
                {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                using var reply = await WebService.Client.SendAsync(message);
                return new WebServiceResponse
                {
                    Success = reply.IsSuccessStatusCode,
                    Message = await reply.Content.ReadAsStringAsync()
                };
            }
            catch (Exception e)
            {
                return new WebServiceResponse { Error = e, Message = e.Message };
            }
        }

        /// <summary>
        /// The file's bytes, reporting how many were sent.
        /// </summary>
        private class ProgressFileContent : HttpContent
        {
            private readonly string _filePath;

            private readonly IProgress<UploadProgress> _progress;

            public ProgressFileContent(string filePath, IProgress<UploadProgress> progress)
            {
                _filePath = filePath;
                _progress = progress;
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                using var file = File.OpenRead(_filePath);
                var buffer = new byte[81920];
                long sent = 0;
                int read;
                while ((read = await file.ReadAsync(buffer)) > 0)
                {
                    await stream.WriteAsync(buffer.AsMemory(0, read));
                    sent += read;
                    _progress?.Report(new UploadProgress { CurrentProgress = sent });
                }
            }

            protected override bool TryComputeLength(out long length)
            {
                length = new FileInfo(_filePath).Length;
                return true;
            }
        }
    }
}
