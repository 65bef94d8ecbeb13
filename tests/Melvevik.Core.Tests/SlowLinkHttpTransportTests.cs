using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using RelayServer;

namespace Melvevik.Core.Tests;

public sealed class SlowLinkHttpTransportTests : IAsyncLifetime
{
    private const string Token = "test-token";
    /// <summary>
    /// This value has digits below the 100 ns tick. A download's write time therefore compares
    /// against MtimeNs / 100 = 17_000_000_001_234_567 ticks, which drops the last 89 ns.
    /// </summary>
    private const long MtimeNs = 1_700_000_000_123_456_789;
    /// <summary>
    /// One temp folder holds the relay root under relay, the uploaded sources under src, and the
    /// download targets under dst and dst2.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("melvevik-transport-").FullName;
    private readonly List<string> _log = new();
    private WebApplication _relay = null!;
    private string _address = "";
    private SlowLinkHttpTransport _transport = null!;

    public async Task InitializeAsync()
    {
        (_relay, _address) = await RelayHost.StartAsync("http://127.0.0.1:0", Path.Combine(_dir, "relay"), Token);
        _transport = Connect(_address.Replace("http://", "ws://") + "/ws", Token);
    }

    public async Task DisposeAsync()
    {
        // The transport is disposed before the relay stops. The temp folder goes last because it
        // also holds the relay's storage.
        _transport.Dispose();
        await _relay.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    private SlowLinkHttpTransport Connect(string syncUrl, string token) => new(
        new MelvevikSettings { SyncUrl = syncUrl, SyncToken = token, SyncName = "test-client" },
        line => { lock (_log) _log.Add(line); });

    private string WriteFile(string rel, byte[] bytes)
    {
        string path = Path.Combine(_dir, "src", rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Builds size/10 + 1 lines, each a right-aligned number plus a newline (10 bytes), then cuts
    /// the result to size. For size 25 that is 3 lines, or 30 bytes, trimmed to 25. The output is
    /// plain ASCII text.
    /// </summary>
    private static byte[] TextBytes(int size)
        => Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, size / 10 + 1).Select(i => $"{i,9}\n")))[..size];

    /// <summary>
    /// Every upload uses the same MtimeNs, and the test fails unless UploadAsync returns true. The
    /// returned hash serves as the expected hash for later downloads.
    /// </summary>
    private async Task<string> UploadAsync(string rel, byte[] bytes, bool fastPut = false)
    {
        string path = WriteFile(rel, bytes);
        string hash = await _transport.ComputeSha256HexAsync(path, default);
        Assert.True(await _transport.UploadAsync(rel, path, MtimeNs, bytes.Length, hash, fastPut, default));
        return hash;
    }

    // A partial download as an earlier run leaves it: the bytes so far and the sidecar.
    private static void WritePartial(string rel, string target, byte[] partial, long size, string hash)
    {
        // Program.cs leaves the .melvevik-part suffix out of its disk scan. The .meta sidecar
        // names the path, mtime, size and hash that the partial bytes belong to.
        File.WriteAllBytes(target + ".melvevik-part", partial);
        File.WriteAllText(target + ".melvevik-part.meta",
            $$"""{"Path":"{{rel}}","MtimeNs":{{MtimeNs}},"Size":{{size}},"Hash":"{{hash}}"}""");
    }

    /// <summary>
    /// Reads the relay's copy straight from the data folder under its root, which is where
    /// RelayHost writes finished files.
    /// </summary>
    private byte[] Stored(string rel) => File.ReadAllBytes(Path.Combine(_dir, "relay", "data", rel));

    [Fact]
    public async Task Hash_IsLowercaseHexSha256()
    {
        string path = WriteFile("abc.bin", "abc"u8.ToArray());
        // This is the SHA-256 digest of the three bytes "abc", in lowercase hex.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
            await _transport.ComputeSha256HexAsync(path, default));
    }

    [Fact]
    public async Task ChunkedUpload_StoresTextFileGzippedAndSkipsWhatServerHas()
    {
        // With fastPut false, this upload takes the chunked path. The relay appends chunks to a
        // part file and moves it into place only once its length and hash match.
        var bytes = TextBytes(1_300_000);
        await UploadAsync("docs/big.txt", bytes);
        Assert.Equal(bytes, Stored("docs/big.txt"));
        Assert.Contains(_log, line => line.StartsWith("Transport compression used for docs/big.txt"));

        _log.Clear();
        // The relay's HEAD check reports the full size as the upload offset when the stored size
        // and hash match. The second upload therefore logs only the preflight line, with 0 body
        // bytes sent.
        await UploadAsync("docs/big.txt", bytes);
        Assert.Equal(new[] { "Upload preflight: server already has matching docs/big.txt (0 file-body bytes uploaded)." }, _log);
    }

    [Fact]
    public async Task SmallFileUpload_SendsOneRequest()
    {
        var bytes = TextBytes(10_000);
        // fastPut sends the whole body in one PUT. The relay checks its length and hash after
        // request decompression, and the log line shows that the server stored the file.
        await UploadAsync("small.txt", bytes, fastPut: true);
        Assert.Equal(bytes, Stored("small.txt"));
        Assert.Contains(_log, line => line.Contains("[compressed in transit] [server stored file]"));
    }

    [Fact]
    public async Task Download_WholeAndResumedFromPartFile()
    {
        var bytes = TextBytes(1_300_000);
        string hash = await UploadAsync("big.txt", bytes);

        string target = Path.Combine(_dir, "dst", "big.txt");
        // No part file exists yet, so this is a whole download.
        var result = await _transport.DownloadAsync("big.txt", target, MtimeNs, bytes.Length, hash, default);
        Assert.Equal(bytes, File.ReadAllBytes(target));
        Assert.Equal(bytes.Length, result.Bytes);
        Assert.True(result.UsedCompression);
        // The write time is MtimeNs cut to its 100 ns tick, the same truncation SetMtimeNs
        // applies.
        Assert.Equal(DateTime.UnixEpoch.AddTicks(MtimeNs / 100), File.GetLastWriteTimeUtc(target));
        // After a finished download, only the target is left in its folder, with no part or .meta
        // file.
        Assert.Equal(new[] { target }, Directory.GetFiles(Path.GetDirectoryName(target)!));

        string resumed = Path.Combine(_dir, "dst2", "big.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(resumed)!);
        // The real first 512 KB (524_288 bytes) act as an earlier run's progress. The download
        // should resume at that offset and log 512.0 KB.
        WritePartial("big.txt", resumed, bytes[..(512 * 1024)], bytes.Length, hash);
        await _transport.DownloadAsync("big.txt", resumed, MtimeNs, bytes.Length, hash, default);
        Assert.Contains(_log, line => line.StartsWith("Resuming download big.txt at 512.0 KB"));
        Assert.Equal(bytes, File.ReadAllBytes(resumed));
        Assert.Equal(new[] { resumed }, Directory.GetFiles(Path.GetDirectoryName(resumed)!));
    }

    [Fact]
    public async Task Download_RejectsWrongHashAndChangedRemote()
    {
        var bytes = new byte[100_000];
        // A fixed seed gives the same random content on every run.
        new Random(1).NextBytes(bytes);
        string hash = await UploadAsync("blob.bin", bytes);
        string target = Path.Combine(_dir, "dst", "blob.bin");

        await Assert.ThrowsAsync<IOException>(() =>
            _transport.DownloadAsync("blob.bin", target, MtimeNs, bytes.Length, new string('0', 64), default));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(target)!));

        // A resumed run with no caller hash verifies against the hash saved by the first run.
        WritePartial("blob.bin", target, new byte[50_000], bytes.Length, hash);
        await Assert.ThrowsAsync<IOException>(() =>
            _transport.DownloadAsync("blob.bin", target, MtimeNs, bytes.Length, "", default));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(target)!));

        var changed = await Assert.ThrowsAsync<IOException>(() =>
            _transport.DownloadAsync("blob.bin", target, MtimeNs + 1, bytes.Length, "", default));
        Assert.StartsWith("remote file changed", changed.Message);
    }

    [Fact]
    public async Task Upload_FailsOnUnservedPathAndWrongToken()
    {
        string path = WriteFile("a.bin", new byte[70_000]);
        string hash = await _transport.ComputeSha256HexAsync(path, default);

        // The relay answers 404 to any path outside /files. For this SyncUrl the test expects
        // NotSupportedException rather than the IOException of the wrong-token case.
        using var elsewhere = Connect(_address.Replace("http://", "ws://") + "/other/ws", Token);
        await Assert.ThrowsAsync<NotSupportedException>(() =>
            elsewhere.UploadAsync("a.bin", path, MtimeNs, 70_000, hash, false, default));

        using var wrongToken = Connect(_address.Replace("http://", "ws://") + "/ws", "wrong");
        // A wrong bearer token gets HTTP 401 from the relay, which surfaces as an IOException
        // naming the status.
        var denied = await Assert.ThrowsAsync<IOException>(() =>
            wrongToken.UploadAsync("a.bin", path, MtimeNs, 70_000, hash, false, default));
        Assert.Contains("HTTP 401", denied.Message);
    }

    [Fact]
    public async Task Requests_AreRetriedThreeTimesWhenTheRelayCannotBeReached()
    {
        // Binding port 0 and stopping the listener at once yields a port with nothing listening,
        // so every connection attempt is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string path = WriteFile("a.bin", new byte[10]);

        using var unreachable = Connect($"ws://127.0.0.1:{closedPort}/ws", Token);
        var failure = await Assert.ThrowsAsync<IOException>(() =>
            unreachable.UploadAsync("a.bin", path, MtimeNs, 10, "", false, default));
        // The resume check is the first request of an upload. Three attempts leave two waits
        // between them, hence two "retrying in" log lines.
        Assert.Equal("Upload resume check for a.bin failed after 3 attempts", failure.Message);
        Assert.Equal(2, _log.Count(line => line.Contains("retrying in")));
    }
}
