/*
 * Starts the upload web service around one UploadProcessor. POST /upload registers a file group
 * and queues one upload task per file, GET /progress returns a group's progress, and POST /cancel
 * runs a group's cancel notifications. Groups, their records and their files go into the
 * processor's collections. LatestGroupKey, UploadingFiles and ReceivedUploadCollection are static,
 * so they are shared beyond the singleton.
 */
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using UploadData;
using UploadService.Business;
using UploadService.Upload;

namespace UploadService
{
    /// <summary>
    /// 上传服务的启动：接收文件组，查询进度，取消上传
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // The processor's web service takes EduHost when it is created.
            UploadRequests.EduHost = builder.Configuration["EduHost"];
            // Built once here, and every handler below receives this same instance.
            builder.Services.AddSingleton(new UploadProcessor());
            var app = builder.Build();

            app.MapPost("/upload", (UploadGroup group, UploadProcessor processor) =>
            {
                // A missing key or file list gives 400 and nothing is registered; an empty file
                // list is accepted.
                if (string.IsNullOrEmpty(group.GroupKey) || group.Files == null)
                    return Results.BadRequest();
                // A group completes only when both records exist.
                var validData = group.ValidData ?? new GroupValidData();
                var invalidData = group.InvalidData ?? new GroupInvalidData();
                // The group's key overrides whatever key the client put in these records.
                validData.GroupKey = group.GroupKey;
                invalidData.GroupKey = group.GroupKey;
                UploadProcessor.LatestGroupKey = group.GroupKey;
                processor.ValidCollection.Add(validData);
                processor.InvalidCollection.Add(invalidData);
                processor.GroupStates.Add(new GroupUploadState { GroupKey = group.GroupKey, IsUploadSuccess = true });
                foreach (var file in group.Files)
                {
                    file.GroupKey = group.GroupKey;
                    // The total is the file's size in bytes at this moment, or 0 when the file
                    // does not exist.
                    UploadProcessor.UploadingFiles.Add(new UploadingFile
                    {
                        FileData = file,
                        UploadingTotalProgress = File.Exists(file.FilePath) ? new FileInfo(file.FilePath).Length : 0
                    });
                    processor.ReceivedCollection.Add(file);
                }
                // Queued only once all are received, so the first file can't finish the group alone.
                foreach (var file in group.Files)
                {
                    // Each lambda captures its own file, since C# gives every foreach iteration a
                    // new variable.
                    UploadProcessor.ReceivedUploadCollection.Value.Add(
                        new BasicTaskItem(() => processor.UploadFiles(file, true)));
                }
                return Results.Ok();
            });
            app.MapGet("/progress", (string groupKey, UploadProcessor processor) => processor.GetUploadProgress(groupKey));
            app.MapPost("/cancel", async (string groupKey, UploadProcessor processor) =>
            {
                // The 200 reply is sent only after CancelNotifyAsync completes.
                await processor.CancelNotifyAsync(groupKey);
                return Results.Ok();
            });
            return app;
        }
    }
}
