/*
 * Moves whole files between local disk and a relay's HTTP file endpoint, whose address is derived
 * from the sync WebSocket URL. Uploads either send a small file in one PUT, or ask the server by
 * HEAD how many bytes it already holds and then PUT fixed-size chunks from that offset, each
 * optionally gzip-coded. Downloads append ranged GET chunks to a part file, with a JSON sidecar
 * recording which file version the part belongs to, then check SHA-256 and move the part into
 * place. Every request goes through one retry helper that builds a fresh request per attempt,
 * applies a per-attempt timeout and backs off on transient failures.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Melvevik.Core;

/// <summary>
/// Slow-link relay transport. Large payloads use resumable HTTPS ranges over
/// the relay host, with gzip-coded chunks for text-style files.
/// </summary>
internal sealed class SlowLinkHttpTransport : IDisposable
{
    /// <summary>
    /// Unit for both upload and download chunks (512 KiB): a 1.5 MiB file takes three requests, and
    /// a failed request resends at most this much.
    /// </summary>
    private const int ChunkSize = 512 * 1024;
    /// <summary>
    /// Inclusive limit for the single-request upload: a 65,536-byte file qualifies, a 65,537-byte
    /// file does not.
    /// </summary>
    private const int SmallFileFastPathMax = 64 * 1024;
    /// <summary>
    /// Total tries per request in SendWithQuickRetryAsync, counting the first one, so there are at
    /// most two retries.
    /// </summary>
    private const int QuickRequestAttempts = 3;
    /// <summary>
    /// Progress is logged at most once per interval, plus once when the last chunk completes.
    /// </summary>
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// These timeouts limit each attempt separately, not the whole retried operation.
    /// </summary>
    private static readonly TimeSpan HeadRequestTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan SmallFileRequestTimeout = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan ChunkRequestTimeout = TimeSpan.FromMinutes(3);
    private readonly HttpClient _http;
    private readonly Uri _filesBaseUri;
    /// <summary>
    /// Sent as a bearer token on every request by CreateRequest.
    /// </summary>
    private readonly string _token;
    /// <summary>
    /// Sent as X-Melvevik-Source on upload PUTs.
    /// </summary>
    private readonly string _sourceName;
    private readonly Action<string> _log;

    /// <summary>
    /// BuildFilesBaseUri throws here if the sync URL is not a valid absolute URI, so the
    /// constructor fails before any transfer.
    /// </summary>
    public SlowLinkHttpTransport(MelvevikSettings settings, Action<string> log)
    {
        _token = settings.SyncToken;
        _sourceName = settings.SyncName;
        _log = log;
        _filesBaseUri = BuildFilesBaseUri(settings.SyncUrl);
        // Owned by this instance and released only by Dispose.
        _http = new HttpClient(new HttpClientHandler
        {
            // The transport itself negotiates gzip explicitly so bytes on disk
            // are never altered accidentally.
            AutomaticDecompression = DecompressionMethods.None,
        })
        {
            // Per-attempt timeouts are enforced with linked CancellationTokenSources.
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    /// <summary>
    /// Streams the file through an incremental SHA-256 in 128 KiB reads and returns 64 lower-case
    /// hex characters. The shared file mode lets other processes keep writing, so the digest covers
    /// whatever bytes were read at that moment.
    /// </summary>
    public async Task<string> ComputeSha256HexAsync(string fullPath, CancellationToken token)
    {
        await using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = ArrayPool<byte>.Shared.Rent(128 * 1024);
        try
        {
            while (true)
            {
                // A short read is normal; only a zero-length read ends the loop.
                int read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), token);
                if (read == 0) break;
                hash.AppendData(buffer, 0, read);
            }
            return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    /// <summary>HTTPS PUT with exact current file size, resumable from server offset.</summary>
    public async Task<bool> UploadAsync(
        string rel,
        string fullPath,
        long mtimeNs,
        long totalSize,
        string hash,
        bool serverSupportsSmallFileFastPut,
        CancellationToken token)
    {
        // The fast path skips the offset/head/chunk exchange and sends the
        // whole file in a single request.
        if (serverSupportsSmallFileFastPut && IsSmallFileFastPathCandidate(totalSize))
            return await UploadSmallFileAsync(rel, fullPath, mtimeNs, totalSize, hash, token);

        // The same URI, carrying mtime, size and hash, is used for the HEAD and for every chunk
        // PUT, so the server can tie its partial upload to this exact file version.
        var uri = BuildFileUri(rel, new Dictionary<string, string>
        {
            ["upload"] = "1",
            ["mtime_ns"] = mtimeNs.ToString(),
            ["size"] = totalSize.ToString(),
            ["hash"] = hash,
        });

        long serverOffset;
        // HEAD returns the number of bytes the server already holds; the response is disposed
        // before any file I/O starts.
        using (var response = await SendWithQuickRetryAsync(
            () => CreateRequest(HttpMethod.Head, uri),
            $"Upload resume check for {rel}",
            HeadRequestTimeout,
            HttpCompletionOption.ResponseHeadersRead,
            token))
        {
            // 404 or 405 means the endpoint lacks resumable transfers, reported as
            // NotSupportedException rather than the IOException used for other HTTP failures.
            if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.MethodNotAllowed)
                throw new NotSupportedException("server does not support Melvevik resumable HTTP transfers");
            if (!response.IsSuccessStatusCode)
                throw await BuildHttpExceptionAsync("upload resume check", response, token);

            // A missing or unparsable offset header falls back to 0, which means a full upload.
            serverOffset = ReadLongHeader(response, "X-Melvevik-Upload-Offset", 0);
        }
        // An offset outside 0..totalSize is ignored. For example, a reported 2,000,000 for a
        // 1,000,000-byte file restarts the upload from byte 0.
        if (serverOffset < 0 || serverOffset > totalSize) serverOffset = 0;
        // Equal offsets mean the server already has every byte. This also covers an empty file,
        // which returns here without any PUT.
        if (serverOffset == totalSize)
        {
            _log($"Upload preflight: server already has matching {rel} (0 file-body bytes uploaded).");
            return true;
        }

        bool compressible = ShouldCompressTransport(rel);
        bool resuming = serverOffset > 0;
        _log(resuming
            ? $"Resuming upload {rel} at {FormatBytes(serverOffset)} / {FormatBytes(totalSize)}"
            : $"Uploading {rel} in resumable chunks{(compressible ? " (text compression enabled)" : "")}");
        await using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // Reading starts where the server stopped, so only the missing tail is read and sent.
        stream.Position = serverOffset;
        // A single pooled buffer serves every chunk. The pool may hand out a larger array, so only
        // the first read bytes are ever used.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(ChunkSize);
        var stopwatch = Stopwatch.StartNew();
        var lastProgress = TimeSpan.Zero;
        long lastProgressBase = serverOffset;
        // Stays true once any chunk was sent compressed; it only drives the final log line.
        bool usedCompression = false;
        try
        {
            while (serverOffset < totalSize)
            {
                token.ThrowIfCancellationRequested();
                // For example, totalSize 1,200,000 at offset 1,048,576 gives 151,424. The cast is
                // safe because the value never exceeds ChunkSize.
                int wanted = (int)Math.Min(ChunkSize, totalSize - serverOffset);
                int read = await ReadFullChunkAsync(stream, buffer, wanted, token);
                // Zero bytes before totalSize means the file shrank since its size was taken. A
                // shorter nonzero read is still sent, and the offset the server returns decides
                // where the next chunk starts.
                if (read == 0)
                    throw new IOException("file ended while upload was in progress");

                // Compress only when it actually reduces the HTTPS body.
                // The file already exists uncompressed on disk; this is purely
                // a transport optimisation.
                byte[]? compressedPayload = null;
                bool useCompression = false;
                if (compressible)
                {
                    var compressed = CompressChunk(buffer, read);
                    // The gzip body must be more than 32 bytes smaller. For example, 524,288 bytes
                    // that compress to 524,270 are sent raw.
                    if (compressed.Length + 32 < read)
                    {
                        compressedPayload = compressed;
                        useCompression = true;
                        usedCompression = true;
                    }
                }
                // Captured per chunk so the request factory rebuilds exactly this chunk, at this
                // offset, on every retry.
                long chunkOffset = serverOffset;
                // The factory is called again for each attempt because a sent HttpRequestMessage
                // cannot be resent. The same payload bytes are reused each time.
                using (var response = await SendWithQuickRetryAsync(
                    () =>
                    {
                        var request = CreateRequest(HttpMethod.Put, uri);
                        request.Headers.TryAddWithoutValidation("X-Melvevik-Chunk-Offset", chunkOffset.ToString());
                        request.Headers.TryAddWithoutValidation("X-Melvevik-Source", _sourceName);
                        HttpContent content;
                        if (useCompression)
                        {
                            content = new ByteArrayContent(compressedPayload!);
                            content.Headers.ContentEncoding.Add("gzip");
                        }
                        else content = new ByteArrayContent(buffer, 0, read);
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                        request.Content = content;
                        return request;
                    },
                    $"Upload chunk for {rel}",
                    ChunkRequestTimeout,
                    HttpCompletionOption.ResponseHeadersRead,
                    token))
                {
                    // A 409 carrying a valid offset means the server expects a different position.
                    // The stream is realigned and the loop resends from there instead of failing.
                    if (response.StatusCode == System.Net.HttpStatusCode.Conflict &&
                        TryReadLongHeader(response, "X-Melvevik-Upload-Offset", out long acceptedOffset) &&
                        acceptedOffset >= 0 && acceptedOffset <= totalSize)
                    {
                        serverOffset = acceptedOffset;
                        stream.Position = serverOffset;
                        continue;
                    }
                    if (!response.IsSuccessStatusCode)
                        throw await BuildHttpExceptionAsync("upload chunk", response, token);

                    // The offset acknowledged by the server wins. Without the header, the chunk is
                    // assumed to be fully accepted.
                    serverOffset = ReadLongHeader(response, "X-Melvevik-Upload-Offset", serverOffset + read);
                    stream.Position = serverOffset;
                    if (stopwatch.Elapsed - lastProgress >= ProgressInterval || serverOffset == totalSize)
                    {
                        // Rate is the bytes since the last log over the seconds since the last
                        // log, with the time floored at 0.1 s. For example, 1,572,864 bytes in 3.2
                        // s logs 480.0 KB/s.
                        double seconds = Math.Max(0.1, (stopwatch.Elapsed - lastProgress).TotalSeconds);
                        double bytesPerSec = (serverOffset - lastProgressBase) / seconds;
                        _log($"Uploading {rel}: {FormatBytes(serverOffset)} / {FormatBytes(totalSize)} — {FormatBytes((long)bytesPerSec)}/s");
                        lastProgress = stopwatch.Elapsed;
                        lastProgressBase = serverOffset;
                    }
                }
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
        if (usedCompression)
            _log($"Transport compression used for {rel}; saved file remains {Path.GetExtension(rel)}.");
        return true;
    }

    /// <summary>
    /// Bytes reports the expected total size; UsedCompression is true if any chunk arrived
    /// gzip-coded.
    /// </summary>
    internal readonly record struct DownloadResult(long Bytes, bool UsedCompression);

    public async Task<DownloadResult> DownloadAsync(
        string rel,
        string fullPath,
        long mtimeNs,
        long totalSize,
        string expectedHash,
        CancellationToken token)
    {
        // The part file and its sidecar sit beside the target, so the final File.Move stays within
        // one directory.
        string partPath = fullPath + ".melvevik-part";
        string metaPath = partPath + ".meta";
        // The target folder is created first so the part file and the sidecar can be written into
        // it.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);

        var meta = LoadPartialMetadata(metaPath);
        // Any mismatch in path (case-insensitive), mtime or size, or in hash when one is expected,
        // throws away the old part. A sidecar that is missing or unreadable counts as a mismatch.
        if (meta is null || !meta.Path.Equals(rel, StringComparison.OrdinalIgnoreCase) ||
            meta.MtimeNs != mtimeNs || meta.Size != totalSize ||
            (!string.IsNullOrWhiteSpace(expectedHash) && !string.Equals(meta.Hash, expectedHash, StringComparison.OrdinalIgnoreCase)))
        {
            TryDelete(partPath);
            TryDelete(metaPath);
            // The new sidecar is written before any body bytes, so a later call can recognise the
            // part file as belonging to this version.
            meta = new PartialMetadata { Path = rel, MtimeNs = mtimeNs, Size = totalSize, Hash = expectedHash };
            SavePartialMetadata(metaPath, meta);
        }
        // The resume point is simply the part file's current length. A part longer than the file
        // is discarded.
        long startOffset = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
        if (startOffset < 0 || startOffset > totalSize)
        {
            TryDelete(partPath);
            startOffset = 0;
        }

        bool compressible = ShouldCompressTransport(rel);
        bool resuming = startOffset > 0;
        _log(resuming
            ? $"Resuming download {rel} at {FormatBytes(startOffset)} / {FormatBytes(totalSize)}"
            : $"Downloading {rel} in resumable chunks{(compressible ? " (text compression enabled)" : "")}");
        // OpenOrCreate keeps the existing bytes. SetLength and Position then place writing exactly
        // at the resume point.
        await using var output = new FileStream(partPath, FileMode.OpenOrCreate, FileAccess.Write,
            FileShare.Read, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        output.SetLength(startOffset);
        output.Position = startOffset;
        long offset = startOffset;
        var stopwatch = Stopwatch.StartNew();
        var lastProgress = TimeSpan.Zero;
        long lastProgressBase = offset;
        bool usedCompression = false;

        // An empty expected hash falls back to one recorded earlier in the sidecar, and then to
        // one the server sends.
        string? hash = string.IsNullOrWhiteSpace(expectedHash) ? meta.Hash : expectedHash;
        while (offset < totalSize)
        {
            token.ThrowIfCancellationRequested();
            long wanted = Math.Min(ChunkSize, totalSize - offset);
            // Each chunk is requested by offset and length. compress=1 only allows the server to
            // gzip the body.
            var uri = BuildFileUri(rel, new Dictionary<string, string>
            {
                ["offset"] = offset.ToString(),
                ["length"] = wanted.ToString(),
                ["compress"] = compressible ? "1" : "0",
            });
            // ResponseContentRead makes the per-attempt timeout cover downloading the whole chunk
            // body, not just the headers.
            using var response = await SendWithQuickRetryAsync(
                () => CreateRequest(HttpMethod.Get, uri),
                $"Download chunk for {rel}",
                ChunkRequestTimeout,
                HttpCompletionOption.ResponseContentRead,
                token);
            if (!response.IsSuccessStatusCode)
                throw await BuildHttpExceptionAsync("download chunk", response, token);

            // Missing headers default to the expected values, so only an explicitly different
            // mtime or size aborts the download.
            long remoteMtime = ReadLongHeader(response, "X-Mtime-Ns", mtimeNs);
            long remoteSize = ReadLongHeader(response, "X-Total-Size", totalSize);
            if (remoteMtime != mtimeNs || remoteSize != totalSize)
                throw new IOException("remote file changed during download; the newer version will be queued");
            // A hash learned from the first response is saved to the sidecar, so a resumed
            // download can still be checked.
            if (string.IsNullOrWhiteSpace(hash) && response.Headers.TryGetValues("X-SHA256", out var hs))
            {
                hash = hs.FirstOrDefault() ?? "";
                meta.Hash = hash;
                SavePartialMetadata(metaPath, meta);
            }

            // Copying is counted in uncompressed bytes; the default is the requested length.
            long expectedChunkLength = ReadLongHeader(response, "X-Uncompressed-Length", wanted);
            await using var body = await response.Content.ReadAsStreamAsync(token);
            // Automatic decompression is off in the handler, so gzip-coded bodies are unwrapped
            // here.
            await using Stream input = response.Content.Headers.ContentEncoding.Any(v =>
                v.Equals("gzip", StringComparison.OrdinalIgnoreCase))
                ? new GZipStream(body, CompressionMode.Decompress)
                : body;
            if (input != body) usedCompression = true;
            // Bytes already copied stay in the part file when the exception below unwinds, so a
            // later call resumes after them.
            long written = await CopyExactlyAsync(input, output, expectedChunkLength, token);
            if (written != expectedChunkLength)
                throw new IOException("incomplete download chunk");
            // Flushing per chunk keeps the on-disk length, which is the next resume point, in step
            // with the progress made.
            await output.FlushAsync(token);
            offset += written;

            if (stopwatch.Elapsed - lastProgress >= ProgressInterval || offset == totalSize)
            {
                double seconds = Math.Max(0.1, (stopwatch.Elapsed - lastProgress).TotalSeconds);
                double bytesPerSec = (offset - lastProgressBase) / seconds;
                _log($"Downloading {rel}: {FormatBytes(offset)} / {FormatBytes(totalSize)} — {FormatBytes((long)bytesPerSec)}/s");
                lastProgress = stopwatch.Elapsed;
                lastProgressBase = offset;
            }
        }

        // The part file is closed before it is hashed and moved. The later implicit dispose from
        // await using then does nothing.
        await output.DisposeAsync();
        string local = await ComputeSha256HexAsync(partPath, token);
        // When no hash is known from any source, the download is accepted without verification.
        if (!string.IsNullOrWhiteSpace(hash) && !local.Equals(hash, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(partPath);
            TryDelete(metaPath);
            throw new IOException("download hash mismatch; partial file was discarded");
        }
        // The move replaces any existing target. The mtime is set after the move, and the sidecar
        // is removed last.
        File.Move(partPath, fullPath, overwrite: true);
        TimeUtil.SetMtimeNs(fullPath, mtimeNs);
        TryDelete(metaPath);
        return new DownloadResult(totalSize, usedCompression);
    }

    /// <summary>
    /// True when the file is small enough (at most 64 KiB) to upload as ONE
    /// HTTP PUT instead of HEAD-then-chunk-PUT. Larger files fall back to the
    /// resumable chunked path.
    /// </summary>
    public static bool IsSmallFileFastPathCandidate(long totalSize)
        => totalSize >= 0 && totalSize <= SmallFileFastPathMax;

    /// <summary>
    /// Reads the whole file into memory; a length different from totalSize means the file changed
    /// after it was sized.
    /// </summary>
    private async Task<bool> UploadSmallFileAsync(
        string rel,
        string fullPath,
        long mtimeNs,
        long totalSize,
        string hash,
        CancellationToken token)
    {
        var content = await File.ReadAllBytesAsync(fullPath, token);
        if (content.LongLength != totalSize)
            throw new IOException("file changed while preparing small-file transfer");

        byte[] payload = content;
        bool useCompression = false;
        // An empty file is never compressed; otherwise the same rule applies as for chunks: gzip
        // must save more than 32 bytes.
        if (ShouldCompressTransport(rel) && content.Length > 0)
        {
            var compressed = CompressChunk(content, content.Length);
            if (compressed.Length + 32 < content.Length)
            {
                payload = compressed;
                useCompression = true;
            }
        }

        // fast=1 in the query and the X-Melvevik-Fast-Upload header together mark the
        // single-request form.
        var uri = BuildFileUri(rel, new Dictionary<string, string>
        {
            ["upload"] = "1",
            ["fast"] = "1",
            ["mtime_ns"] = mtimeNs.ToString(),
            ["size"] = totalSize.ToString(),
            ["hash"] = hash,
        });
        // For example, this logs "40.0 KB → 6.2 KB compressed" when gzip wins, and just the size
        // otherwise.
        string sizeText = useCompression
            ? $"{FormatBytes(totalSize)} → {FormatBytes(payload.Length)} compressed"
            : FormatBytes(totalSize);
        _log($"Sending small file {rel}: {sizeText} (single request)");

        using (var response = await SendWithQuickRetryAsync(
            () =>
            {
                var request = CreateRequest(HttpMethod.Put, uri);
                request.Headers.TryAddWithoutValidation("X-Melvevik-Source", _sourceName);
                request.Headers.TryAddWithoutValidation("X-Melvevik-Fast-Upload", "1");
                var c = new ByteArrayContent(payload);
                if (useCompression) c.Headers.ContentEncoding.Add("gzip");
                c.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                request.Content = c;
                return request;
            },
            $"Small-file upload for {rel}",
            SmallFileRequestTimeout,
            HttpCompletionOption.ResponseHeadersRead,
            token))
        {
            if (!response.IsSuccessStatusCode)
                throw await BuildHttpExceptionAsync("small-file upload", response, token);

            // The response distinguishes real writes from server metadata/content
            // matches. We parse it only for messages; a failed parse must not
            // discard an otherwise verified 2xx response.
            string status = "unknown";
            // Cancellation still propagates; any other parse failure leaves the status as
            // "unknown".
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
                if (doc.RootElement.TryGetProperty("status", out var st) && st.ValueKind == System.Text.Json.JsonValueKind.String)
                    status = st.GetString() ?? "unknown";
            }
            catch (OperationCanceledException) { throw; }
            catch { /* keep unknown */ }

            _log($"Small-file fast path completed for {rel}" +
                 (useCompression ? " [compressed in transit]" : "") +
                 (status == "skipped" ? " [server already had same/newer version; body sent]" :
                   status == "ok" ? " [server stored file]" : " [server status: " + status + "]"));
            return true;
        }
    }

    /// <summary>
    /// Attempts 1 and 2 retry on a transient status, a timeout or an HttpRequestException, waiting
    /// 2 s and then 4 s. A non-transient status is returned at once, even an error status. On
    /// attempt 3 a transient status is returned to the caller, while a third exception becomes an
    /// IOException wrapping the last error.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithQuickRetryAsync(
        Func<HttpRequestMessage> requestFactory,
        string operation,
        TimeSpan timeout,
        HttpCompletionOption completionOption,
        CancellationToken token)
    {
        Exception? lastError = null;
        for (int attempt = 1; attempt <= QuickRequestAttempts; attempt++)
        {
            token.ThrowIfCancellationRequested();
            using var request = requestFactory();
            // Linked to the caller's token, so a timeout and a caller cancel both stop the send.
            // The exception filter below tells them apart.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeoutCts.CancelAfter(timeout);
            try
            {
                var response = await _http.SendAsync(request, completionOption, timeoutCts.Token);
                if (attempt < QuickRequestAttempts && IsTransientStatus(response.StatusCode))
                {
                    string reason = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}".Trim();
                    response.Dispose();
                    var delay = TimeSpan.FromSeconds(attempt * 2);
                    _log($"{operation} returned {reason}; retrying in {delay.TotalSeconds:0} seconds " +
                         $"({attempt + 1}/{QuickRequestAttempts}).");
                    // The delay observes the caller's token, so cancelling during a backoff ends
                    // the whole operation.
                    await Task.Delay(delay, token);
                    continue;
                }
                return response;
            }
            catch (OperationCanceledException ex) when (!token.IsCancellationRequested)
            {
                // Usually a stalled request timeout, which should get the same
                // quick retry as a transient HTTP response.
                lastError = new IOException($"{operation} stalled for {timeout.TotalSeconds:0} seconds", ex);
            }
            catch (HttpRequestException ex)
            {
                lastError = ex;
            }
            if (attempt < QuickRequestAttempts)
            {
                var delay = TimeSpan.FromSeconds(attempt * 2);
                _log($"{operation} failed: {lastError?.Message}; retrying in {delay.TotalSeconds:0} seconds " +
                     $"({attempt + 1}/{QuickRequestAttempts}).");
                await Task.Delay(delay, token);
            }
        }
        throw new IOException($"{operation} failed after {QuickRequestAttempts} attempts", lastError);
    }

    /// <summary>
    /// Retried codes are 408, 429, 500, 502, 503, 504, and 425, which is compared numerically.
    /// </summary>
    private static bool IsTransientStatus(System.Net.HttpStatusCode statusCode)
        => statusCode is
            System.Net.HttpStatusCode.RequestTimeout or
            System.Net.HttpStatusCode.TooManyRequests or
            System.Net.HttpStatusCode.InternalServerError or
            System.Net.HttpStatusCode.BadGateway or
            System.Net.HttpStatusCode.ServiceUnavailable or
            System.Net.HttpStatusCode.GatewayTimeout ||
            (int)statusCode == 425;

    /// <summary>
    /// Decided only by the last extension, ignoring case. For example, "Plan.MD" is compressed and
    /// "data.txt.bak" is not.
    /// </summary>
    public static bool ShouldCompressTransport(string rel)
        => Path.GetExtension(rel).ToLowerInvariant() is
            ".txt" or ".csv" or ".json" or ".xml" or ".html" or ".htm" or ".css" or ".js" or ".ts" or
            ".md" or ".yaml" or ".yml" or ".svg" or ".sql" or ".log" or ".ini" or ".cfg" or ".dxf";

    private HttpRequestMessage CreateRequest(HttpMethod method, Uri uri)
        => new(method, uri) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", _token) } };

    /// <summary>
    /// Backslashes become slashes, outer slashes are trimmed, and each segment is escaped on its
    /// own so slashes stay separators. For example, a relative path "docs\a b.txt" with offset 0
    /// becomes .../files/docs/a%20b.txt?offset=0.
    /// </summary>
    private Uri BuildFileUri(string rel, IReadOnlyDictionary<string, string> query)
    {
        string path = string.Join("/", rel.Replace('\\', '/').Trim('/').Split('/')
            .Select(Uri.EscapeDataString));
        string qs = string.Join("&", query.Select(item =>
            $"{Uri.EscapeDataString(item.Key)}={Uri.EscapeDataString(item.Value)}"));
        return new Uri($"{_filesBaseUri.AbsoluteUri.TrimEnd('/')}/{path}?{qs}");
    }

    /// <summary>
    /// Only wss maps to https; every other scheme, including ws, maps to http. Host and port are
    /// kept, and the query is dropped.
    /// </summary>
    private static Uri BuildFilesBaseUri(string syncUrl)
    {
        var ws = new Uri(syncUrl);
        var builder = new UriBuilder(ws)
        {
            Scheme = ws.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase) ? "https" : "http",
            Query = "",
        };
        string path = ws.AbsolutePath;
        // A trailing "/ws" is removed before "/files" is added. For example, the path /sync/ws
        // becomes /sync/files, and a root path becomes /files.
        if (path.EndsWith("/ws", StringComparison.OrdinalIgnoreCase)) path = path[..^3];
        builder.Path = path.TrimEnd('/') + "/files";
        return builder.Uri;
    }

    /// <summary>
    /// Gzip at the fastest level. The GZipStream is disposed before ToArray so its trailer is
    /// written, and leaveOpen keeps the MemoryStream readable.
    /// </summary>
    private static byte[] CompressChunk(byte[] buffer, int length)
    {
        using var output = new MemoryStream(length);
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest, leaveOpen: true))
            gzip.Write(buffer, 0, length);
        return output.ToArray();
    }

    /// <summary>Stream.ReadAsync may legally return fewer bytes than requested.</summary>
    private static async Task<int> ReadFullChunkAsync(
        FileStream stream,
        byte[] buffer,
        int wanted,
        CancellationToken token)
    {
        // Keeps reading until the requested count or end of file, so a result shorter than
        // requested means only that the file ended.
        int total = 0;
        while (total < wanted)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(total, wanted - total), token);
            if (read == 0) break;
            total += read;
        }
        return total;
    }

    /// <summary>
    /// Copies at most the expected count, capping each read to what is left, and stops early only
    /// at end of input. The caller compares the returned total with the expected count.
    /// </summary>
    private static async Task<long> CopyExactlyAsync(Stream input, Stream output, long expected, CancellationToken token)
    {
        byte[] buffer = ArrayPool<byte>.Shared.Rent(128 * 1024);
        long total = 0;
        try
        {
            while (total < expected)
            {
                int wanted = (int)Math.Min(buffer.Length, expected - total);
                int read = await input.ReadAsync(buffer.AsMemory(0, wanted), token);
                if (read == 0) break;
                await output.WriteAsync(buffer.AsMemory(0, read), token);
                total += read;
            }
            return total;
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    private static long ReadLongHeader(HttpResponseMessage response, string name, long fallback)
        => TryReadLongHeader(response, name, out long value) ? value : fallback;

    /// <summary>
    /// Looks only at response headers, not content headers, and only at the first value. A missing
    /// or non-numeric value returns false with the value set to 0.
    /// </summary>
    private static bool TryReadLongHeader(HttpResponseMessage response, string name, out long value)
    {
        value = 0;
        return response.Headers.TryGetValues(name, out var values) &&
               long.TryParse(values.FirstOrDefault(), out value);
    }

    /// <summary>
    /// The error body is read on a best-effort basis, trimmed and cut to 300 characters, so that
    /// server messages appear in the exception text.
    /// </summary>
    private static async Task<IOException> BuildHttpExceptionAsync(
        string operation, HttpResponseMessage response, CancellationToken token)
    {
        string detail;
        try { detail = await response.Content.ReadAsStringAsync(token); }
        catch { detail = ""; }
        detail = detail.Trim();
        if (detail.Length > 300) detail = detail[..300];
        return new IOException($"{operation} failed: HTTP {(int)response.StatusCode} {response.ReasonPhrase}" +
                               (detail.Length > 0 ? " — " + detail : ""));
    }

    /// <summary>
    /// Contents of the download sidecar: the version identity that a part file must match before it
    /// is resumed.
    /// </summary>
    private sealed class PartialMetadata
    {
        public string Path { get; set; } = "";
        public long MtimeNs { get; set; }
        public long Size { get; set; }
        public string Hash { get; set; } = "";
    }

    private static PartialMetadata? LoadPartialMetadata(string path)
    {
        // A missing file, unreadable JSON or any read error all yield null, which DownloadAsync
        // treats as a mismatch.
        try { return File.Exists(path) ? System.Text.Json.JsonSerializer.Deserialize<PartialMetadata>(File.ReadAllText(path)) : null; }
        catch { return null; }
    }

    private static void SavePartialMetadata(string path, PartialMetadata metadata)
    {
        // Small sidecar used to distinguish resume vs overwrite vs discard.
        // It records only facts already known about this resumable download.
        string tmp = path + ".tmp." + Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(metadata));
        File.Move(tmp, path, overwrite: true);
    }

    private static void TryDelete(string path)
    {
        // Errors are swallowed, so a file that is locked or otherwise undeletable simply stays
        // where it is.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// Uses 1024-based steps with one decimal place. For example, 1023 gives "1023 B", 1536 gives
    /// "1.5 KB" and 5,242,880 gives "5.0 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.0} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / 1048576.0:0.0} MB";
        return $"{bytes / 1073741824.0:0.0} GB";
    }

    public void Dispose() => _http.Dispose();
}
