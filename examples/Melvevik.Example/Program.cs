// The caller's part: one sync pass of a folder through the relay, pulled into a mirror folder.
// Usage: dotnet run --project examples/Melvevik.Example -- <syncUrl> <token> <syncRoot> <mirrorRoot>
using Melvevik.Core;
using static Melvevik.Core.SyncStateStore;

if (args.Length != 4)
{
    Console.Error.WriteLine("usage: Melvevik.Example <syncUrl> <token> <syncRoot> <mirrorRoot>");
    return 2;
}
string syncRoot = Path.GetFullPath(args[2]);
string mirrorRoot = Path.GetFullPath(args[3]);
var settings = new MelvevikSettings { SyncUrl = args[0], SyncToken = args[1], SyncName = Environment.MachineName };

// 1. State, stores and transport.
Console.WriteLine($"State for {syncRoot}: {(HasExistingStateFileForRoot(syncRoot) ? "found" : "none yet")}");
var store = new SyncStateStore(syncRoot);
var mirror = new SyncStateStore(mirrorRoot);
using var transport = new SlowLinkHttpTransport(settings, line => Console.WriteLine("  " + line));

// 2. Scan the sync root and reconcile it with the known files.
static long UnixNs(DateTime utc) => (utc - DateTime.UnixEpoch).Ticks * 100;
var beforeScan = store.SnapshotManifest();
long scanNs = UnixNs(DateTime.UtcNow);
var disk = Directory.EnumerateFiles(syncRoot, "*", SearchOption.AllDirectories)
    .Where(path => !path.Contains(".melvevik-part"))
    .Select(path => new FileInfo(path))
    .ToDictionary(
        info => Path.GetRelativePath(syncRoot, info.FullName).Replace('\\', '/'),
        info => new DiskFileStamp(UnixNs(info.LastWriteTimeUtc),
            Math.Max(UnixNs(info.LastWriteTimeUtc), UnixNs(info.CreationTimeUtc))),
        StringComparer.OrdinalIgnoreCase);
var result = store.ReconcileWithDisk(disk, beforeScan, scanNs);
Console.WriteLine($"Scan: {result.KnownFileCount} known, {result.NewOrChangedFiles.Count} new or changed, " +
                  $"{result.MissingFiles.Count} missing, {result.StaleFiles.Count} stale, " +
                  $"{result.BlockedMissingCount} blocked by the mass-deletion guard");

// 3. Upload new, changed and still-pending files, then pull each into the mirror.
var toSend = result.NewOrChangedFiles
    .Concat(store.SnapshotPendingUploads().Select(pending => pending.Rel))
    .Distinct(StringComparer.OrdinalIgnoreCase)
    .Where(disk.ContainsKey);
foreach (var rel in toSend)
{
    string fullPath = Path.Combine(syncRoot, rel);
    long mtimeNs = disk[rel].MtimeNs;
    long revision = store.RecordPendingUpload(rel, mtimeNs);
    try
    {
        long size = new FileInfo(fullPath).Length;
        string hash = await transport.ComputeSha256HexAsync(fullPath, CancellationToken.None);
        await transport.UploadAsync(rel, fullPath, mtimeNs, size, hash, serverSupportsSmallFileFastPut: true, CancellationToken.None);
        store.ClearPendingUpload(rel, revision);
        await transport.DownloadAsync(rel, Path.Combine(mirrorRoot, rel), mtimeNs, size, hash, CancellationToken.None);
        mirror.RecordRemoteFile(rel, mtimeNs);
        Console.WriteLine($"Sent {rel} ({size} bytes) and pulled it into the mirror");
    }
    catch (Exception ex)
    {
        Console.WriteLine($"Failed {rel}: {ex.Message}");
    }
}

// 4. Files gone from the sync root leave the mirror too.
foreach (var (rel, deleteNs) in result.MissingFiles)
{
    File.Delete(Path.Combine(mirrorRoot, rel));
    mirror.RecordRemoteDelete(rel, deleteNs);
    Console.WriteLine($"Removed {rel} from the mirror");
}

// 5. What is left, then save the state.
foreach (var (rel, deleteNs) in store.SnapshotTombstones())
    Console.WriteLine($"Tombstone: {rel} deleted at {DateTime.UnixEpoch.AddTicks(deleteNs / 100):u}");
foreach (var (rel, _) in store.SnapshotPendingUploads())
    Console.WriteLine($"Pending upload: {rel}");
store.Dispose();
mirror.Dispose();
Console.WriteLine($"State saved to {store.StatePath}");
return 0;
