// Stand-in for the relay host (see Program.cs): stores files under a root folder and serves
// /files/{rel} for resumable chunked uploads, single-request small uploads and ranged downloads.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace RelayServer;

public static class RelayHost
{
    private sealed record StoredFile(long MtimeNs, long Size, string Hash);

    /// <summary>Builds and starts the stand-in on <paramref name="url"/> (port 0 picks a free one) and hands back its address.</summary>
    public static async Task<(WebApplication App, string Address)> StartAsync(string url, string root, string token)
    {
        root = Path.GetFullPath(root);
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Services.AddRequestDecompression();
        var app = builder.Build();
        app.UseRequestDecompression();
        app.Run(context => HandleAsync(context, root, token));
        await app.StartAsync();
        return (app, app.Urls.First());
    }

    private static async Task HandleAsync(HttpContext context, string root, string token)
    {
        var request = context.Request;
        var response = context.Response;
        if (request.Headers.Authorization != "Bearer " + token)
        {
            response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        if (!request.Path.StartsWithSegments("/files", out var rest) || rest.Value!.Trim('/').Length == 0)
        {
            response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        string rel = rest.Value.Trim('/');
        string dataPath = Path.Combine(root, "data", rel);
        string infoPath = Path.Combine(root, "info", rel + ".json");
        StoredFile? stored = File.Exists(infoPath) && File.Exists(dataPath)
            ? JsonSerializer.Deserialize<StoredFile>(await File.ReadAllBytesAsync(infoPath))
            : null;
        var query = request.Query;

        if (HttpMethods.IsGet(request.Method))
        {
            if (stored is null)
            {
                response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            long offset = long.Parse(query["offset"].FirstOrDefault() ?? "0");
            long length = long.Parse(query["length"].FirstOrDefault() ?? stored.Size.ToString());
            byte[] bytes;
            await using (var file = File.OpenRead(dataPath))
            {
                file.Position = Math.Min(offset, file.Length);
                bytes = new byte[Math.Min(length, file.Length - file.Position)];
                await file.ReadExactlyAsync(bytes);
            }
            response.Headers["X-Mtime-Ns"] = stored.MtimeNs.ToString();
            response.Headers["X-Total-Size"] = stored.Size.ToString();
            if (offset == 0) response.Headers["X-SHA256"] = stored.Hash;
            response.Headers["X-Uncompressed-Length"] = bytes.Length.ToString();
            if (query["compress"] == "1")
            {
                var gzipped = new MemoryStream();
                using (var gzip = new GZipStream(gzipped, CompressionLevel.Fastest, leaveOpen: true))
                    gzip.Write(bytes);
                bytes = gzipped.ToArray();
                response.Headers.ContentEncoding = "gzip";
            }
            response.ContentType = "application/octet-stream";
            await response.Body.WriteAsync(bytes);
            return;
        }

        bool isHead = HttpMethods.IsHead(request.Method);
        if (query["upload"] != "1" || !(isHead || HttpMethods.IsPut(request.Method)))
        {
            response.StatusCode = StatusCodes.Status405MethodNotAllowed;
            return;
        }
        var version = new StoredFile(long.Parse(query["mtime_ns"]!), long.Parse(query["size"]!),
            query["hash"].ToString().ToLowerInvariant());

        if (query["fast"] == "1" && request.Headers["X-Melvevik-Fast-Upload"] == "1")
        {
            var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            byte[] body = buffer.ToArray();
            if (body.Length != version.Size || HashHex(body) != version.Hash)
            {
                response.StatusCode = StatusCodes.Status422UnprocessableEntity;
                return;
            }
            bool skip = stored is not null && (stored.Hash == version.Hash || stored.MtimeNs > version.MtimeNs);
            if (!skip)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dataPath)!);
                await File.WriteAllBytesAsync(dataPath, body);
                await SaveInfoAsync(infoPath, version);
            }
            response.Headers["X-Melvevik-Upload-Offset"] = version.Size.ToString();
            await response.WriteAsJsonAsync(new { status = skip ? "skipped" : "ok" });
            return;
        }

        // A part of an interrupted upload belongs to one version, named by its mtime, size and hash.
        string partPath = Path.Combine(root, "parts", $"{rel}.{version.MtimeNs}-{version.Size}-{version.Hash}");
        long partLength = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
        if (isHead)
        {
            bool hasIt = stored is not null && stored.Size == version.Size && stored.Hash == version.Hash;
            response.Headers["X-Melvevik-Upload-Offset"] = (hasIt ? version.Size : partLength).ToString();
            return;
        }

        if (request.Headers["X-Melvevik-Chunk-Offset"] != partLength.ToString())
        {
            response.StatusCode = StatusCodes.Status409Conflict;
            response.Headers["X-Melvevik-Upload-Offset"] = partLength.ToString();
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(partPath)!);
        await using (var part = new FileStream(partPath, FileMode.Append, FileAccess.Write))
        {
            await request.Body.CopyToAsync(part);
            partLength = part.Length;
        }
        if (partLength >= version.Size)
        {
            if (partLength != version.Size || HashHex(await File.ReadAllBytesAsync(partPath)) != version.Hash)
            {
                File.Delete(partPath);
                response.StatusCode = StatusCodes.Status422UnprocessableEntity;
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(dataPath)!);
            File.Move(partPath, dataPath, overwrite: true);
            await SaveInfoAsync(infoPath, version);
        }
        response.Headers["X-Melvevik-Upload-Offset"] = partLength.ToString();
    }

    private static async Task SaveInfoAsync(string infoPath, StoredFile info)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(infoPath)!);
        await File.WriteAllTextAsync(infoPath, JsonSerializer.Serialize(info));
    }

    private static string HashHex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
