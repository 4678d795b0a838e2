// Stand-in for the education server and its cloud storage, which can't be had here. It hands out
// upload info, stores uploaded files in Folder/files and records every other POST in
// Folder/requests.log. Its settings (Urls, Folder) have their defaults here, not in a settings file.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace EduServer
{
    public record UploadInfo(string Code, string FileName, long FileSize);

    public static class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.WebHost.UseUrls(builder.Configuration["Urls"] ?? "http://127.0.0.1:5080");
            var folder = Directory.CreateDirectory(
                builder.Configuration["Folder"] ?? Path.Combine(Directory.GetCurrentDirectory(), "EduServerData")).FullName;
            var app = builder.Build();
            // Each token issued for a key, used once.
            var tokens = new ConcurrentDictionary<string, string>();
            var logLock = new object();

            app.MapPost("/upload/info", (UploadInfo info, HttpRequest request) =>
            {
                var key = $"{info.Code}-{info.FileName}";
                var token = Guid.NewGuid().ToString("N");
                tokens[token] = key;
                return new
                {
                    PolicyList = new[]
                    {
                        new
                        {
                            UploadUrl = $"{request.Scheme}://{request.Host}/upload/file",
                            FormFields = new Dictionary<string, string> { ["key"] = key },
                            HeaderFields = new Dictionary<string, string> { ["X-Upload-Token"] = token }
                        }
                    }
                };
            });

            app.MapPost("/upload/file", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                var key = form["key"].ToString();
                if (!tokens.TryRemove(request.Headers["X-Upload-Token"].ToString(), out var issuedFor) || issuedFor != key)
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                var file = form.Files["file"];
                using var content = new MemoryStream();
                if (file != null)
                    await file.CopyToAsync(content);
                if (file == null || Convert.ToHexStringLower(MD5.HashData(content.ToArray())) != form["hash"].ToString())
                    return Results.BadRequest();
                Directory.CreateDirectory(Path.Combine(folder, "files"));
                await File.WriteAllBytesAsync(Path.Combine(folder, "files", key), content.ToArray());
                return Results.Ok();
            });

            app.MapPost("/{**path}", async (HttpRequest request) =>
            {
                var line = $"{request.Path} {await new StreamReader(request.Body).ReadToEndAsync()}";
                lock (logLock)
                {
                    Console.WriteLine(line);
                    File.AppendAllText(Path.Combine(folder, "requests.log"), line + Environment.NewLine);
                }
                return Results.Ok();
            });
            return app;
        }
    }
}
