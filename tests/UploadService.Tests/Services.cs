using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using UploadService.Business;
using UploadService.Upload;
using Xunit;

namespace UploadService.Tests
{
    /// <summary>
    /// The education server stand-in and the service, each on a free loopback port, started as their
    /// programs start them.
    /// </summary>
    internal sealed class Services : IAsyncDisposable
    {
        /// <summary>
        /// An absolute loopback URL where nothing listens.
        /// </summary>
        public const string Nowhere = "http://127.0.0.1:1/nowhere";

        public string Folder { get; } = Directory.CreateTempSubdirectory().FullName;

        public WebApplication EduServer { get; private set; }

        public WebApplication Service { get; private set; }

        public HttpClient Client { get; private set; }

        public UploadProcessor Processor => Service.Services.GetRequiredService<UploadProcessor>();

        /// <summary>
        /// Clears the data folder, writes the given queue files, then starts both.
        /// </summary>
        public static async Task<Services> StartAsync(params (string Path, object Queue)[] queues)
        {
            ClearData();
            foreach (var (path, queue) in queues)
                File.WriteAllText(path, queue.ToJson());
            var services = new Services();
            services.EduServer = global::EduServer.Program.Build(new[] { "--urls", "http://127.0.0.1:0", "--Folder", services.Folder });
            await services.EduServer.StartAsync();
            services.Service = Program.Build(new[] { "--urls", "http://127.0.0.1:0", "--EduHost", services.EduServer.Urls.First() + "/" });
            await services.Service.StartAsync();
            services.Client = new HttpClient { BaseAddress = new Uri(services.Service.Urls.First()) };
            return services;
        }

        public static void ClearData()
        {
            foreach (var file in Directory.GetFiles(LogPaths.Folder, "*.json"))
                File.Delete(file);
        }

        /// <summary>
        /// The lines the stand-in recorded, one a request.
        /// </summary>
        public string[] Requests()
        {
            var log = Path.Combine(Folder, "requests.log");
            return File.Exists(log) ? File.ReadAllLines(log) : Array.Empty<string>();
        }

        public string Stored(string key) => File.ReadAllText(Path.Combine(Folder, "files", key));

        public static async Task Until(Func<bool> done)
        {
            for (var i = 0; i < 300 && !done(); i++)
                await Task.Delay(100);
            Assert.True(done());
        }

        public async ValueTask DisposeAsync()
        {
            Client.Dispose();
            await Service.DisposeAsync();
            await EduServer.DisposeAsync();
        }
    }
}
