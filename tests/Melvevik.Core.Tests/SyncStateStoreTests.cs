/*
 * Tests SyncStateStore against a fresh temp root per test. It covers reconciling a disk scan with
 * the known files, tombstones over paths and subtrees, the mass-deletion guard, pending uploads
 * with their revisions, and saving and loading the state file. Each test records changes through
 * the store, then inspects its snapshots and the ReconcileResult. Reopen disposes the current
 * store, which saves the state, and opens a new store for the same root so that checks run against
 * what was saved. All times are Unix nanoseconds near Now.
 */
using Melvevik.Core;
using static Melvevik.Core.SyncStateStore;

namespace Melvevik.Core.Tests;

public sealed class SyncStateStoreTests : IDisposable
{
    /// <summary>
    /// Whole milliseconds scaled to nanoseconds make Now a multiple of 100, so it sits on a tick
    /// boundary.
    /// </summary>
    private static readonly long Now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1_000_000L;
    private readonly string _root = Directory.CreateTempSubdirectory("melvevik-root-").FullName;
    private SyncStateStore _store;

    public SyncStateStoreTests() => _store = new SyncStateStore(_root);

    public void Dispose()
    {
        _store.Dispose();
        // The state file is deleted only after Dispose has written it; deleting it first would
        // leave a fresh copy behind.
        File.Delete(_store.StatePath);
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Dispose saves the state, and the new store loads it for the same root, so every later check
    /// reads saved state.
    /// </summary>
    private SyncStateStore Reopen()
    {
        _store.Dispose();
        return _store = new SyncStateStore(_root);
    }

    private ReconcileResult Reconcile(Dictionary<string, DiskFileStamp> disk, long scanNs)
        => _store.ReconcileWithDisk(disk, _store.SnapshotManifest(), scanNs);

    [Fact]
    public void Reconcile_ReportsNewChangedNoiseAndMissingFiles()
    {
        // Because Now is a multiple of 100, t equals Now; the subtraction keeps t on a tick
        // boundary either way.
        long t = Now - Now % 100;
        foreach (var rel in new[] { "same.txt", "changed.txt", "gone.txt" })
            _store.RecordLocalFile(rel, t);

        // same.txt at t + 50 falls in the same 100 ns tick as t, so it counts as a rounded match
        // and keeps t. changed.txt at t + 1_000 is ten ticks later. gone.txt is absent, so it is
        // reported missing with the scan time Now + 5.
        var result = Reconcile(new()
        {
            ["same.txt"] = new(t + 50, t + 50),
            ["changed.txt"] = new(t + 1_000, t + 1_000),
            ["new.txt"] = new(t, t),
        }, Now + 5);

        Assert.Equal(new[] { "changed.txt", "new.txt" }, result.NewOrChangedFiles.Order());
        Assert.Equal(1, result.RoundedMtimeMatches);
        Assert.Equal(new[] { ("gone.txt", Now + 5) }, result.MissingFiles);
        // KnownFileCount counts the manifest after the scan: same, changed and new, with gone
        // removed.
        Assert.Equal(3, result.KnownFileCount);
        Assert.Equal(t, _store.SnapshotManifest()["same.txt"]);
        // The missing file is tombstoned at the scan time, which is at or after t.
        Assert.True(_store.IsDeletedAtOrAfter("gone.txt", t));
    }

    [Fact]
    public void Reconcile_LeftoverUnderDeletedFolderIsStaleButLaterChangeRecreates()
    {
        _store.RecordLocalDelete("dir", Now);

        // The second stamp value, which Program.cs fills with the later of write and creation
        // time, is Now. That is not after the tombstone, so the leftover file is stale, not new.
        var stale = Reconcile(new() { ["dir/old.txt"] = new(Now - 10, Now) }, Now + 1);
        Assert.Equal(new[] { "dir/old.txt" }, stale.StaleFiles);
        Assert.Empty(stale.NewOrChangedFiles);

        // Here the second value, Now + 1, is after the tombstone. The file counts as new despite
        // its older write time Now - 10, and the tombstone on dir is cleared.
        var recreated = Reconcile(new() { ["dir/new.txt"] = new(Now - 10, Now + 1) }, Now + 2);
        Assert.Equal(new[] { "dir/new.txt" }, recreated.NewOrChangedFiles);
        Assert.Empty(recreated.StaleFiles);
        Assert.Empty(_store.SnapshotTombstones());
    }

    [Fact]
    public void Reconcile_MassDeletionGuardNeedsFiftyFilesAndThirtyFivePercent()
    {
        var all = Enumerable.Range(0, 200).Select(i => $"f{i:000}.txt").ToArray();
        foreach (var rel in all) _store.RecordLocalFile(rel, Now);
        // Each scan keeps files from index from onward and runs at the later time Now + from.
        ReconcileResult ScanKeeping(int from) => Reconcile(
            all.Skip(from).ToDictionary(rel => rel, _ => new DiskFileStamp(Now, Now)), Now + from);

        // 60 of 200 missing is 30%, under 35%, so nothing is blocked and 140 remain.
        var thirtyPercent = ScanKeeping(60);
        Assert.Equal(0, thirtyPercent.BlockedMissingCount);
        Assert.Equal(60, thirtyPercent.MissingFiles.Count);

        // Keeping from 110 makes f060 to f109 missing. That is 50 files and 50/140 = 35.7%, which
        // meets both limits, so all 50 are blocked and the manifest stays at 140.
        var blocked = ScanKeeping(110);
        Assert.Equal(50, blocked.BlockedMissingCount);
        Assert.Empty(blocked.MissingFiles);
        Assert.Equal(140, _store.SnapshotManifest().Count);

        // Keeping from 109 makes 49 files missing. That is 35.0% of 140 but one under the 50-file
        // limit, so the deletions go through and 91 remain.
        var fortyNine = ScanKeeping(109);
        Assert.Equal(0, fortyNine.BlockedMissingCount);
        Assert.Equal(49, fortyNine.MissingFiles.Count);
        Assert.Equal(91, fortyNine.KnownFileCount);
    }

    [Fact]
    public void Persistence_DisposeSavesAndNextStoreForRootLoadsState()
    {
        // No store for this root has been disposed yet, so no state file exists.
        Assert.False(SyncStateStore.HasExistingStateFileForRoot(_root));
        _store.RecordLocalDelete("old", Now);
        _store.RecordLocalFile("a.txt", Now);
        _store.RecordPendingUpload("a.txt", Now);

        // The tombstone, the known file and the pending upload all come back from the saved file.
        var store = Reopen();

        Assert.True(SyncStateStore.HasExistingStateFileForRoot(_root));
        Assert.Equal(Now, store.SnapshotManifest()["a.txt"]);
        Assert.Equal(new[] { ("old", Now) }, store.SnapshotTombstones());
        Assert.Equal(new[] { ("a.txt", Now) }, store.SnapshotPendingUploads());
    }

    [Fact]
    public void Tombstones_CoverSubtreesAndYieldOnlyToNewerTimes()
    {
        _store.RecordLocalFile("dir/a.txt", Now - 10);
        _store.RecordLocalFile("dir/sub/b.txt", Now - 10);
        _store.RecordLocalFile("dirx/c.txt", Now - 10);
        // RecordLocalDelete returns the delete time. The tombstone removes dir/a.txt and
        // dir/sub/b.txt but not dirx/c.txt, because coverage goes by path segment, not by string
        // prefix.
        Assert.Equal(Now, _store.RecordLocalDelete("dir", Now));
        Assert.Equal(new[] { "dirx/c.txt" }, _store.SnapshotManifest().Keys);
        // This holds while the covering tombstone is at or after the given time: Now against Now
        // is true, and against Now + 1 it is false.
        Assert.True(_store.IsDeletedAtOrAfter("dir/sub/b.txt", Now));
        Assert.False(_store.IsDeletedAtOrAfter("dir/sub/b.txt", Now + 1));
        Assert.False(_store.IsDeletedAtOrAfter("dirx/c.txt", 0));

        // A remote file at the tombstone's own time is ignored. One a nanosecond newer is recorded
        // and clears the tombstone on dir.
        _store.RecordRemoteFile("dir/a.txt", Now);
        Assert.DoesNotContain("dir/a.txt", _store.SnapshotManifest().Keys);
        _store.RecordRemoteFile("dir/a.txt", Now + 1);
        Assert.Contains("dir/a.txt", _store.SnapshotManifest().Keys);
        Assert.Empty(_store.SnapshotTombstones());

        _store.RecordLocalDelete("x", Now);
        // The tombstone on x covers x/y, and only a remote time strictly after Now clears it.
        Assert.False(_store.ClearTombstoneForNewerRemote("x/y", Now));
        Assert.True(_store.ClearTombstoneForNewerRemote("x/y", Now + 1));

        _store.RecordLocalFile("r/f", Now - 10);
        _store.RecordLocalDelete("r/old", Now);
        // A remote delete of r at Now - 1 drops r/f, recorded at Now - 10, and leaves one
        // tombstone. The later remote delete at Now empties the tombstone list.
        _store.RecordRemoteDelete("r", Now - 1);
        Assert.DoesNotContain("r/f", _store.SnapshotManifest().Keys);
        Assert.Single(_store.SnapshotTombstones());
        _store.RecordRemoteDelete("r", Now);
        Assert.Empty(_store.SnapshotTombstones());

        // A tombstone dated 31 days back is not kept at all.
        _store.RecordLocalDelete("expired", Now - (long)TimeSpan.FromDays(31).TotalNanoseconds);
        Assert.Empty(_store.SnapshotTombstones());
    }

    [Fact]
    public void Tombstones_SnapshotManifestHidesRowsAtOrBeforeACoveringTombstone()
    {
        string statePath = _store.StatePath;
        // Disposing first means the store's own save happens before the hand-written state file
        // goes in.
        _store.Dispose();
        Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
        File.WriteAllText(statePath, $$"""
            {"SyncRoot": "{{_root}}", "KnownFiles": {"d/old.txt": {{Now}}, "d/new.txt": {{Now + 1}}}, "Tombstones": {"d": {{Now}} } }
            """);

        var store = Reopen();

        // d/old.txt has the tombstone's time Now and is hidden, while d/new.txt at Now + 1 is
        // newer and stays.
        Assert.Equal(new[] { "d/new.txt" }, store.SnapshotManifest().Keys);
    }

    [Fact]
    public void PendingUploads_ClearByNewestRevisionOrNewerRemoteOrLocalDelete()
    {
        // Each record for the same path returns a new revision, and only the latest one clears the
        // entry. Program.cs clears with the revision it took before uploading.
        long first = _store.RecordPendingUpload("a.txt", Now);
        long second = _store.RecordPendingUpload("a.txt", Now);
        Assert.False(_store.ClearPendingUpload("a.txt", first));
        Assert.True(_store.ClearPendingUpload("a.txt", second));
        Assert.Empty(_store.SnapshotPendingUploads());

        _store.RecordPendingUpload("b.txt", Now);
        // A remote file older than the pending mtime leaves the entry; one at the same time clears
        // it.
        _store.RecordRemoteFile("b.txt", Now - 1);
        Assert.Single(_store.SnapshotPendingUploads());
        _store.RecordRemoteFile("b.txt", Now);
        Assert.Empty(_store.SnapshotPendingUploads());

        _store.RecordPendingUpload("d/x", Now);
        _store.RecordPendingUpload("d/y/z", Now);
        _store.RecordPendingUpload("e", Now);
        // A local delete of d clears pending uploads under it at any depth and leaves e.
        _store.RecordLocalDelete("d", Now);
        Assert.Equal(new[] { ("e", Now) }, _store.SnapshotPendingUploads());
    }
}
