/*
 * End-to-end checks of the upload service. Each test starts its own Services instance, then either
 * posts groups over HTTP or seeds the processor's collections and static state directly. It waits
 * with Services.Until until files on disk or the server's logged requests reach the expected
 * state. Assertions compare services.Requests(), which are lines of path and body, so most tests
 * check the order in which notifications reach the server.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using UploadData;
using UploadService.Business;
using UploadService.Upload;
using Xunit;

namespace UploadService.Tests
{
    /// <summary>
    /// One test a job of shared/JOBS.md, then the rules they rest on.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Every file reports to file/result, the path that the Result lines below expect.
        /// </summary>
        private static FileData File(string code, string path) =>
            new FileData { Code = code, FilePath = path, UploadResultUrl = "file/result" };

        /// <summary>
        /// Body is always {}, so each notification appears as its path followed by {}.
        /// </summary>
        private static RequestData Request(string url, int order, bool mustOrderExecution = false) =>
            new RequestData { Url = url, Body = "{}", Order = order, MustOrderExecution = mustOrderExecution };

        /// <summary>
        /// Result("a", true) gives /file/result {"Code":"a","IsSucceed":true}, which is one logged
        /// per-file result line.
        /// </summary>
        private static string Result(string code, bool isSucceed) =>
            $"/file/result {{\"Code\":\"{code}\",\"IsSucceed\":{(isSucceed ? "true" : "false")}}}";

        /// <summary>
        /// Requires 200, so a 400 for a missing key or file list fails the test here.
        /// </summary>
        private static async Task PostGroup(Services services, UploadGroup group)
        {
            var reply = await services.Client.PostAsJsonAsync("upload", group);
            Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
        }

        [Fact]
        public async Task UploadsGroupThenNotifiesSuccessInOrder()
        {
            await using var services = await Services.StartAsync();
            var a = Path.Combine(services.Folder, "a.txt");
            var b = Path.Combine(services.Folder, "b.txt");
            System.IO.File.WriteAllText(a, "alpha");
            System.IO.File.WriteAllText(b, "beta");

            // done2 is listed before done1, yet the expected log has done1 first and after both
            // file results, so success requests follow Order rather than list position.
            await PostGroup(services, new UploadGroup
            {
                GroupKey = "g2",
                Files = new List<FileData> { File("a", a), File("b", b) },
                ValidData = new GroupValidData
                {
                    IsDeleteUploadedFile = true,
                    UploadSuccessRequestData = new List<RequestData> { Request("group/done2", 2), Request("group/done1", 1, true) }
                }
            });

            // The deletion of both files, asked for by IsDeleteUploadedFile, marks the group as
            // finished.
            await Services.Until(() => !System.IO.File.Exists(a) && !System.IO.File.Exists(b));
            Assert.Equal(new[] { Result("a", true), Result("b", true), "/group/done1 {}", "/group/done2 {}" }, services.Requests());
            // The server stores each file under its Code, a hyphen, then its file name.
            Assert.Equal("alpha", services.Stored("a-a.txt"));
            Assert.Equal("beta", services.Stored("b-b.txt"));
            Assert.Equal("100", await services.Client.GetStringAsync("progress?groupKey=g2"));
            // Every JSON queue file ends as an empty array, so nothing would be replayed on
            // restart.
            await Services.Until(() => Directory.GetFiles(LogPaths.Folder, "*.json").All(x => System.IO.File.ReadAllText(x) == "[]"));
        }

        [Fact]
        public async Task OlderGroupFinishingAfterNewerOneKeepsNewerGroupsFiles()
        {
            await using var services = await Services.StartAsync();
            var big = Path.Combine(services.Folder, "big.bin");
            var b = Path.Combine(services.Folder, "b.txt");
            // Ten million bytes make g8's upload outlast the posting of g9, so g9 is the latest
            // group when g8 completes.
            System.IO.File.WriteAllBytes(big, new byte[10_000_000]);
            System.IO.File.WriteAllText(b, "beta");

            await PostGroup(services, new UploadGroup
            {
                GroupKey = "g8",
                Files = new List<FileData> { File("big", big) },
                ValidData = new GroupValidData { IsDeleteUploadedFile = true }
            });
            await PostGroup(services, new UploadGroup { GroupKey = "g9", Files = new List<FileData> { File("b", b) } });

            await Services.Until(() => services.Requests().Length == 2);
            Assert.Equal(new[] { Result("big", true), Result("b", true) }, services.Requests());
            // g8's deletion must not remove b.txt, which belongs to the newer group and asked for
            // no deletion.
            Assert.True(System.IO.File.Exists(b));
        }

        [Fact]
        public async Task RetriesMissingFileOnceThenNotifiesFailure()
        {
            await using var services = await Services.StartAsync();
            var missing = Path.Combine(services.Folder, "missing.txt");

            // The file is never created, so its upload fails; NeedRetryUpload allows one more
            // attempt before the failure requests are sent.
            await PostGroup(services, new UploadGroup
            {
                GroupKey = "g3",
                Files = new List<FileData> { File("m", missing) },
                ValidData = new GroupValidData { UploadSuccessRequestData = new List<RequestData> { Request("group/done", 1) } },
                InvalidData = new GroupInvalidData
                {
                    NeedRetryUpload = true,
                    UploadFailedRequestData = new List<RequestData> { Request("group/failed2", 2), Request("group/failed1", 1) }
                }
            });

            // Waits for the result and both failure lines, and for the failure record to leave
            // InvalidCollection.
            await Services.Until(() => services.Requests().Length == 3 && !services.Processor.InvalidCollection.Any());
            // No success notification is sent, and the failure requests go by Order, failed1
            // before failed2.
            Assert.Equal(new[] { Result("m", false), "/group/failed1 {}", "/group/failed2 {}" }, services.Requests());
            // Two log lines name the missing path: one for the first attempt and one for the
            // retry.
            Assert.Equal(2, System.IO.File.ReadLines(LogPaths.LogFile).Count(x => x.Contains(missing)));
            Assert.Empty(services.Processor.ValidCollection);
            // A failed group reports -1 even while it is the latest.
            Assert.Equal("-1", await services.Client.GetStringAsync("progress?groupKey=g3"));
        }

        [Fact]
        public async Task FailedMustOrderSuccessRequestStopsTheRestAndFailsTheGroup()
        {
            await using var services = await Services.StartAsync();
            var a = Path.Combine(services.Folder, "a.txt");
            System.IO.File.WriteAllText(a, "alpha");

            // Services.Nowhere is a request the test expects to fail; because it is first and
            // must-order, group/done is never sent and group/failed follows instead.
            await PostGroup(services, new UploadGroup
            {
                GroupKey = "g7",
                Files = new List<FileData> { File("a", a) },
                ValidData = new GroupValidData
                {
                    UploadSuccessRequestData = new List<RequestData> { Request(Services.Nowhere, 1, true), Request("group/done", 2) }
                },
                InvalidData = new GroupInvalidData { UploadFailedRequestData = new List<RequestData> { Request("group/failed", 1) } }
            });

            await Services.Until(() => services.Requests().Length == 2);
            Assert.Equal(new[] { Result("a", true), "/group/failed {}" }, services.Requests());
        }

        [Fact]
        public async Task ReportsProgressOfLatestGroupOnly()
        {
            await using var services = await Services.StartAsync();
            // Static state is set directly, without POST /upload, so only the progress calculation
            // is under test.
            UploadProcessor.LatestGroupKey = "g4";
            services.Processor.ValidCollection.Add(new GroupValidData { GroupKey = "g4" });
            var first = new UploadingFile { FileData = new FileData { GroupKey = "g4" }, UploadingCurrentProgress = 150, UploadingTotalProgress = 200 };
            var second = new UploadingFile { FileData = new FileData { GroupKey = "g4" }, UploadingCurrentProgress = 300, UploadingTotalProgress = 800 };
            UploadProcessor.UploadingFiles.Add(first);
            UploadProcessor.UploadingFiles.Add(second);

            Assert.Equal("-1", await services.Client.GetStringAsync("progress?groupKey=other"));
            // (150 + 300) / (200 + 800) = 45%.
            Assert.Equal("45", await services.Client.GetStringAsync("progress?groupKey=g4"));
            first.UploadingCurrentProgress = 199;
            second.UploadingCurrentProgress = 797;
            // (199 + 797) / 1000 = 99.6%, which is expected as 99, so the value is truncated, not
            // rounded.
            Assert.Equal("99", await services.Client.GetStringAsync("progress?groupKey=g4"));
        }

        [Fact]
        public async Task CancelSendsRequestsInOrderUntilMustOrderOneFails()
        {
            await using var services = await Services.StartAsync();
            // The records are seeded directly, and cancel2 is listed before cancel1 to check
            // ordering by Order.
            services.Processor.InvalidCollection.Add(new GroupInvalidData
            {
                GroupKey = "g5",
                CancelUploadRequestData = new List<RequestData> { Request("group/cancel2", 2), Request("group/cancel1", 1) }
            });
            services.Processor.InvalidCollection.Add(new GroupInvalidData
            {
                GroupKey = "g5b",
                CancelUploadRequestData = new List<RequestData> { Request(Services.Nowhere, 1, true), Request("group/cancel3", 2) }
            });

            // Each call is awaited, and cancel replies only after its notifications, so the log is
            // checked without waiting.
            await services.Client.PostAsync("cancel?groupKey=g5", null);
            await services.Client.PostAsync("cancel?groupKey=g5b", null);

            // g5's two requests go by Order; in g5b the failing must-order request stops cancel3,
            // so nothing of g5b is logged.
            Assert.Equal(new[] { "/group/cancel1 {}", "/group/cancel2 {}" }, services.Requests());
            Assert.Empty(services.Processor.InvalidCollection);
        }

        [Fact]
        public async Task RestartUploadsSavedFilesAndResendsResults()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var waiting = File("w", Path.Combine(folder, "w.txt"));
            var retry = File("r", Path.Combine(folder, "r.txt"));
            System.IO.File.WriteAllText(waiting.FilePath, "waiting");
            System.IO.File.WriteAllText(retry.FilePath, "retry");

            // Seeds the waiting, retry and success queue files before start; w and r are expected
            // to be uploaded, and s, which has no path, only to have its result resent.
            await using var services = await Services.StartAsync(
                (LogPaths.WaittingData, new[] { waiting }),
                (LogPaths.RetryData, new[] { retry }),
                (LogPaths.SuccessData, new[] { File("s", null) }));

            await Services.Until(() => services.Requests().Length == 3);
            // The lines are sorted, since the three may arrive in any order.
            Assert.Equal(new[] { Result("r", true), Result("s", true), Result("w", true) }, services.Requests().Order());
            Assert.Equal("waiting", services.Stored("w-w.txt"));
            Assert.Equal("retry", services.Stored("r-r.txt"));
        }
    }
}
