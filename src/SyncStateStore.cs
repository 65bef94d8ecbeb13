/*
 * Keeps one sync root's persisted sync state: known files with their recorded mtimes, deletion
 * tombstones and pending uploads, stored as JSON under the user's application data folder in a
 * file named from a hash of the root. Callers report local and remote file events and deletions,
 * and ReconcileWithDisk compares a disk scan with a manifest from SnapshotManifest taken just
 * before that scan. Every public method reads and writes the shared document only under _gate.
 * Each change marks the state dirty and arms a 750 ms debounce timer that runs SaveNow, while
 * deletions and tombstone clears save at once. SaveNow copies the state under _gate and writes it
 * outside that lock, serialized by _saveFileGate. Pending-upload revisions live only in memory.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Melvevik.Core;

internal sealed class SyncStateStore : IDisposable
{
    /// <summary>
    /// PruneExpiredTombstonesLocked drops tombstones older than this, measured against whatever
    /// nanosecond clock its caller supplies.
    /// </summary>
    private static readonly TimeSpan TombstoneRetention = TimeSpan.FromDays(30);
    /// <summary>
    /// Starts at zero for each instance, so the first revision handed out is 1; the increment is
    /// unchecked so it wraps instead of throwing.
    /// </summary>
    private long _nextPendingUploadRevision;
    private readonly string _statePath;
    private readonly string _syncRoot;
    /// <summary>
    /// Created disarmed; MarkDirtyLocked arms it as a one-shot and the failure path in SaveNow
    /// rearms it for a retry.
    /// </summary>
    private readonly System.Threading.Timer _saveTimer;
    private StateDocument _state;
    /// <summary>
    /// Set by MarkDirtyLocked, cleared when SaveNow takes its snapshot, and set again if that write
    /// fails.
    /// </summary>
    private bool _dirty;
    private bool _disposed;
    private readonly object _gate = new();
    /// <summary>
    /// Serializes whole SaveNow calls so the timer and immediate saves never write the temp file at
    /// the same time; it is always taken before _gate and never while _gate is held.
    /// </summary>
    private readonly object _saveFileGate = new();
    /// <summary>
    /// Not part of StateDocument, so after a restart no revision matches until RecordPendingUpload
    /// runs again for that rel.
    /// </summary>
    private readonly Dictionary<string, long> _pendingUploadRevisions =
        new(StringComparer.OrdinalIgnoreCase);

    public SyncStateStore(string syncRoot)
    {
        _syncRoot = NormalizeRoot(syncRoot);
        _statePath = BuildStatePath(_syncRoot);
        // A missing file, a root mismatch or unreadable JSON give a fresh document, but an
        // IOException propagates out of the constructor.
        _state = LoadState(_statePath, _syncRoot);
        _saveTimer = new System.Threading.Timer(_ => SaveNow(), null, Timeout.Infinite, Timeout.Infinite);
        lock (_gate)
        {
            // Unix milliseconds times 1,000,000 give nanoseconds, the unit tombstones are stored
            // in; entries that expired while the process was down get pruned and saved.
            if (PruneExpiredTombstonesLocked(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1_000_000L))
                MarkDirtyLocked();
        }
    }

    public string StatePath => _statePath;

    public static bool HasExistingStateFileForRoot(string syncRoot)
        => File.Exists(BuildStatePath(NormalizeRoot(syncRoot)));

    /// <summary>
    /// Returns a copy of the known files, optionally limited to the scopeRel subtree, leaving out
    /// any row whose mtime is not newer than a covering tombstone. Example: "a/b.txt"=500 under
    /// tombstone "a"=600 is left out, while "a/b.txt"=700 is kept.
    /// </summary>
    public Dictionary<string, long> SnapshotManifest(string? scopeRel = null)
    {
        lock (_gate)
        {
            return _state.KnownFiles
                .Where(item => scopeRel == null || IsSameOrChild(item.Key, scopeRel))
                .Where(item => FindNewestCoveringTombstoneLocked(item.Key) < item.Value)
                .ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// beforeScan is meant to be the SnapshotManifest result from just before the scan; scanNs
    /// becomes the delete time of newly missing files and the clock for pruning.
    /// </summary>
    public ReconcileResult ReconcileWithDisk(
        IReadOnlyDictionary<string, DiskFileStamp> currentFiles,
        IReadOnlyDictionary<string, long> beforeScan,
        long scanNs,
        string? scopeRel = null)
    {
        lock (_gate)
        {
            var result = new ReconcileResult();
            // A manifest row counts as missing only if it is in scope, absent from the scan and
            // still recorded with the same mtime, so a row rewritten during the scan is not
            // treated as deleted.
            var missing = beforeScan
                .Where(item =>
                    (scopeRel == null || IsSameOrChild(item.Key, scopeRel)) &&
                    !currentFiles.ContainsKey(item.Key) &&
                    _state.KnownFiles.TryGetValue(item.Key, out var recordedMtime) &&
                    recordedMtime == item.Value)
                .ToArray();
            // Mass-disappearance guard: at least 50 missing and at least 35% of the whole
            // manifest, not just the scope. Example: 200 rows with 70 missing gives 7000 >= 7000
            // and is blocked; 69 missing gives 6900 and proceeds. A blocked pass changes nothing
            // and marks nothing dirty.
            if (missing.Length >= 50 && missing.Length * 100L >= Math.Max(1, beforeScan.Count) * 35L)
            {
                result.BlockedMissingCount = missing.Length;
                result.KnownFileCount = _state.KnownFiles.Count;
                return result;
            }

            // Apply deletions before recording new/changed files. This
            // prevents folder renames from being interpreted as a delete of
            // the old tree closing before the new tree opened.
            foreach (var (rel, _) in missing)
            {
                _state.KnownFiles.Remove(rel);
                // A file already under a tombstone is dropped from the known files without a new
                // tombstone and is not reported as missing.
                if (FindNewestCoveringTombstoneLocked(rel) == 0)
                {
                    AddTombstoneLocked(rel, scanNs);
                    result.MissingFiles.Add((rel, scanNs));
                }
            }

            foreach (var (rel, stamp) in currentFiles)
            {
                // The manifest is an atomic snapshot taken just before the
                // scan. Any file changed during the scan is intentionally
                // left for the next pass instead of being reconciled here.
                if (beforeScan.TryGetValue(rel, out var manifestMtime))
                {
                    // The row was removed after the snapshot, for example by a delete recorded
                    // during the scan, so this pass leaves it alone.
                    if (!_state.KnownFiles.TryGetValue(rel, out var recordedMtime))
                        continue;
                    // The row was rewritten after the snapshot and the disk does not match the new
                    // value, so the next pass handles it.
                    if (recordedMtime != manifestMtime &&
                        !TimeUtil.DiskMtimeMatchesRecorded(stamp.MtimeNs, recordedMtime))
                    {
                        continue;
                    }
                }
                else if (_state.KnownFiles.TryGetValue(rel, out var concurrentlyRecorded) &&
                         concurrentlyRecorded > stamp.MtimeNs)
                {
                    continue;
                }

                var tombstone = FindNewestCoveringTombstoneLocked(rel);
                // A local change time at or before the covering tombstone means this copy predates
                // the deletion; equal times count as stale.
                if (tombstone > 0 && stamp.LocalChangeNs <= tombstone)
                {
                    result.StaleFiles.Add(rel);
                    _state.KnownFiles.Remove(rel);
                    continue;
                }

                // A file changed after its deletion lifts the tombstones on its ancestors and
                // descendants; an ancestor tombstone is removed whole, so its other descendants
                // lose that coverage as well.
                if (tombstone > 0)
                    ClearRelatedTombstonesLocked(rel);

                // Comparison goes through TimeUtil.DiskMtimeMatchesRecorded, so only a real
                // mismatch rewrites the row.
                if (!_state.KnownFiles.TryGetValue(rel, out var recorded) ||
                    !TimeUtil.DiskMtimeMatchesRecorded(stamp.MtimeNs, recorded))
                {
                    result.NewOrChangedFiles.Add(rel);
                    _state.KnownFiles[rel] = stamp.MtimeNs;
                }
                else if (recorded != stamp.MtimeNs)
                {
                    // Equivalent by the 100 ns timestamp contract. Keep the
                    // human-readable recorded value so sub-100 ns noise does
                    // not manufacture a rewrite.
                    result.RoundedMtimeMatches++;
                }
            }
            var pruned = PruneExpiredTombstonesLocked(scanNs);
            result.KnownFileCount = _state.KnownFiles.Count;
            // Rounded matches alone change nothing on disk, so they do not mark the state dirty.
            if (pruned || result.MissingFiles.Count > 0 || result.NewOrChangedFiles.Count > 0 || result.StaleFiles.Count > 0)
                MarkDirtyLocked();
            return result;
        }
    }

    /// <summary>
    /// Returns the tombstone time now stored for rel. Example: existing "a/b"=900 and deleteNs 800
    /// leave 900 in place and return 900; when only an ancestor tombstone covers rel, deleteNs is
    /// returned unchanged.
    /// </summary>
    public long RecordLocalDelete(string rel, long deleteNs)
    {
        // Local deletion observations are authoritative proof of what the
        // watcher/reconcile loop previously saw. Persist immediately rather
        // than waiting for the normal debounce.
        rel = NormalizeRel(rel);
        // A rel that is empty after normalization records nothing and echoes deleteNs back.
        if (string.IsNullOrWhiteSpace(rel)) return deleteNs;
        long tombstone;
        lock (_gate)
        {
            RemoveKnownTreeLocked(rel);
            RemovePendingUploadTreeLocked(rel);
            AddTombstoneLocked(rel, deleteNs);
            MarkDirtyLocked();
            tombstone = _state.Tombstones.TryGetValue(rel, out var recorded) ? recorded : deleteNs;
        }
        SaveNow();
        return tombstone;
    }

    /// <summary>
    /// Unlike a local delete this adds no tombstone; it drops the subtree's rows and removes
    /// tombstones on ancestors or descendants whose time is not after deleteNs, relying on the
    /// debounced save.
    /// </summary>
    public void RecordRemoteDelete(string rel, long deleteNs)
    {
        rel = NormalizeRel(rel);
        if (string.IsNullOrWhiteSpace(rel)) return;
        lock (_gate)
        {
            RemoveKnownTreeLocked(rel);
            RemovePendingUploadTreeLocked(rel);
            foreach (var existing in _state.Tombstones.ToArray())
            {
                if ((IsSameOrChild(existing.Key, rel) || IsSameOrChild(rel, existing.Key)) && deleteNs >= existing.Value)
                    _state.Tombstones.Remove(existing.Key);
            }
            MarkDirtyLocked();
        }
    }

    public void RecordLocalFile(string rel, long mtimeNs)
    {
        // Clear and record under one lock so a tombstone landing between
        // the two steps cannot contradict the new known-file row.
        rel = NormalizeRel(rel);
        if (string.IsNullOrWhiteSpace(rel)) return;
        bool cleared;
        lock (_gate)
        {
            // Related tombstones are cleared whatever their times, because a locally observed file
            // outranks any earlier deletion.
            cleared = ClearRelatedTombstonesLocked(rel);
            // A recorded value that the tolerant comparison accepts as equal is kept as it is.
            var changed = !_state.KnownFiles.TryGetValue(rel, out var recorded) ||
                          !TimeUtil.DiskMtimeMatchesRecorded(mtimeNs, recorded);
            if (changed) _state.KnownFiles[rel] = mtimeNs;
            if (cleared || changed) MarkDirtyLocked();
        }
        // WHY save immediately when cleared: resurrecting a file makes its
        // local mtime change, which invalidates future "missed local"
        // comparisons. Persist the tombstone-clear inside the same OS mtime
        // tick; a crash after the later known-file write would otherwise
        // lose the clear and let stale cleanup delete the restored local
        // file whose updated mtime can no longer be matched by its tombstone.
        if (cleared)
            SaveNow();
    }

    public void RecordRemoteFile(string rel, long mtimeNs)
    {
        rel = NormalizeRel(rel);
        if (string.IsNullOrWhiteSpace(rel)) return;
        bool cleared = false;
        lock (_gate)
        {
            // A covering tombstone at or after the remote mtime wins. Example: tombstone 1000
            // ignores a remote file at 1000, while one at 1001 clears the tombstones and is
            // recorded.
            var tombstone = FindNewestCoveringTombstoneLocked(rel);
            // Returning here skips both the dirty mark and the immediate save.
            if (tombstone > 0 && tombstone >= mtimeNs) return;
            if (tombstone > 0)
                cleared = ClearRelatedTombstonesLocked(rel);
            // Remote mtimes are compared exactly, unlike local ones.
            var changed = !_state.KnownFiles.TryGetValue(rel, out var recorded) || recorded != mtimeNs;
            _state.KnownFiles[rel] = mtimeNs;
            // A remote copy at or after the pending mtime supersedes the queued upload;
            // short-circuiting means Remove only runs when that holds.
            var pendingCanceled = _state.PendingUploads.TryGetValue(rel, out var pendingMtime) &&
                                  mtimeNs >= pendingMtime &&
                                  _state.PendingUploads.Remove(rel);
            if (pendingCanceled)
                _pendingUploadRevisions.Remove(rel);
            if (cleared || changed || pendingCanceled) MarkDirtyLocked();
        }
        // WHY save immediately when cleared: partial-download rollback writes
        // the saved mtime back onto the local file. If the process dies
        // before the debounced save fires, rescue judges the inconsistent
        // on-disk tombstone state and resurrects the just-deleted rel,
        // propagating the delete to the cloud. We must make the tombstone
        // clear survive a crash before the caller rolls the mtime back.
        if (cleared)
            SaveNow();
    }

    /// <summary>
    /// Records that a local file still has upload work after its scanned/acked
    /// snapshot may have been superseded. Returns the immutable revision for
    /// this pending-upload generation; the queue must present the same revision
    /// when it completes.
    /// </summary>
    public long RecordPendingUpload(string rel, long mtimeNs)
    {
        rel = NormalizeRel(rel);
        if (string.IsNullOrWhiteSpace(rel)) return 0;
        long revision;
        lock (_gate)
        {
            // Each call issues a new revision even for an unchanged mtime, so an older in-flight
            // upload can no longer clear the entry.
            revision = unchecked(++_nextPendingUploadRevision);
            _pendingUploadRevisions[rel] = revision;
            // Only the persisted mtime needs saving, since revisions are never written to disk.
            if (!_state.PendingUploads.TryGetValue(rel, out var existing) || existing != mtimeNs)
            {
                _state.PendingUploads[rel] = mtimeNs;
                MarkDirtyLocked();
            }
        }
        return revision;
    }

    /// <summary>
    /// Removes one successful upload's pending entry only if the entry still
    /// has the exact revision for that in-flight current-file upload.
    /// Echo matching and retroactive tombstone disposal are deliberately not
    /// part of this decision.
    /// </summary>
    public bool ClearPendingUpload(string rel, long completedRevision)
    {
        rel = NormalizeRel(rel);
        // Revision 0 is what RecordPendingUpload returns for an empty rel, so it never clears
        // anything.
        if (string.IsNullOrWhiteSpace(rel) || completedRevision == 0) return false;
        lock (_gate)
        {
            if (!_pendingUploadRevisions.TryGetValue(rel, out var currentRevision) ||
                currentRevision != completedRevision)
            {
                return false;
            }

            _pendingUploadRevisions.Remove(rel);
            // With the persisted row already gone this returns false and marks nothing dirty.
            if (!_state.PendingUploads.Remove(rel)) return false;
            MarkDirtyLocked();
            return true;
        }
    }

    public IReadOnlyList<(string Rel, long Mtime)> SnapshotPendingUploads()
    {
        lock (_gate)
        {
            // Copied under the lock and ordered case-insensitively by rel.
            return _state.PendingUploads
                .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                .Select(item => (item.Key, item.Value))
                .ToArray();
        }
    }

    public bool IsDeletedAtOrAfter(string rel, long mtimeNs)
    {
        rel = NormalizeRel(rel);
        lock (_gate)
        {
            var tombstone = FindNewestCoveringTombstoneLocked(rel);
            // Equal times count as deleted, matching the rule in RecordRemoteFile.
            return tombstone > 0 && tombstone >= mtimeNs;
        }
    }

    /// <summary>
    /// Discards a retroactive tombstone after exact-state proof shows this
    /// file was actively recreated after that recorded deletion point.
    /// </summary>
    public bool ClearTombstoneForNewerRemote(string rel, long remoteMtimeNs)
    {
        rel = NormalizeRel(rel);
        var cleared = false;
        lock (_gate)
        {
            foreach (var existing in _state.Tombstones.ToArray())
            {
                // Only tombstones strictly older than the remote mtime go; an equal time leaves
                // the tombstone in place.
                if ((IsSameOrChild(rel, existing.Key) || IsSameOrChild(existing.Key, rel)) &&
                    remoteMtimeNs > existing.Value)
                {
                    _state.Tombstones.Remove(existing.Key);
                    cleared = true;
                }
            }
            if (cleared)
                MarkDirtyLocked();
        }
        // WHY save immediately: the caller proved the remote file is newer and
        // will rename the old local file aside. Persisting the tombstone
        // clearance first makes the durable state express that this was an
        // intentional replacement, not an ambiguous partial local-only state.
        if (cleared)
            SaveNow();
        return cleared;
    }

    public IReadOnlyList<(string Rel, long DeleteNs)> SnapshotTombstones()
    {
        lock (_gate)
        {
            // Pruning here uses the wall clock rather than a scan time.
            if (PruneExpiredTombstonesLocked(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1_000_000L))
                MarkDirtyLocked();
            // Sorting by slash count puts parents before children, so "a" comes before "a/b" and
            // "a/b" before "a/b/c".
            return _state.Tombstones
                .OrderBy(item => item.Key.Count(c => c == '/'))
                .ThenBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                .Select(item => (item.Key, item.Value))
                .ToArray();
        }
    }

    private static StateDocument LoadState(string path, string syncRoot)
    {
        try
        {
            if (!File.Exists(path)) return NewState(syncRoot);
            var json = File.ReadAllText(path);
            var doc = JsonSerializer.Deserialize<StateDocument>(json);
            // A document written for another root, for example a different root with the same hash
            // prefix, is discarded.
            if (doc == null || !string.Equals(NormalizeRoot(doc.SyncRoot), syncRoot, StringComparison.OrdinalIgnoreCase))
                return NewState(syncRoot);
            doc.SyncRoot = syncRoot;
            // The dictionaries are rebuilt with the case-insensitive comparer the lookups depend
            // on; keys that differ only in case throw an ArgumentException, which the catch turns
            // into a fresh state.
            doc.KnownFiles = new Dictionary<string, long>(doc.KnownFiles ?? new(), StringComparer.OrdinalIgnoreCase);
            doc.Tombstones = new Dictionary<string, long>(doc.Tombstones ?? new(), StringComparer.OrdinalIgnoreCase);
            doc.PendingUploads = new Dictionary<string, long>(doc.PendingUploads ?? new(), StringComparer.OrdinalIgnoreCase);
            doc.Version = 2;
            return doc;
        }
        catch (Exception ex) when (ex is not IOException)
        {
            return NewState(syncRoot);
        }
    }

    private static StateDocument NewState(string syncRoot) => new()
    {
        SyncRoot = syncRoot,
        KnownFiles = new(StringComparer.OrdinalIgnoreCase),
        Tombstones = new(StringComparer.OrdinalIgnoreCase),
        PendingUploads = new(StringComparer.OrdinalIgnoreCase),
    };

    private static string BuildStatePath(string syncRoot)
    {
        // The root is upper-cased before hashing, so roots that differ only in case share a file;
        // the first 8 bytes of SHA-256 become 16 lowercase hex characters.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(syncRoot.ToUpperInvariant()))[..8]).ToLowerInvariant();
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "melvevik");
        return Path.Combine(dir, "sync-state-" + hash + ".json");
    }

    private static string NormalizeRoot(string path)
        => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Example: "\a\b\" becomes "a/b"; repeated inner slashes are left untouched.
    /// </summary>
    private static string NormalizeRel(string rel)
        => rel.Replace('\\', '/').Trim('/');

    private static bool IsSameOrChild(string rel, string parentRel)
    {
        rel = NormalizeRel(rel);
        parentRel = NormalizeRel(parentRel);
        // The "/" suffix keeps "a/bc" from counting as a child of "a/b".
        return rel.Equals(parentRel, StringComparison.OrdinalIgnoreCase) ||
               rel.StartsWith(parentRel + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the largest tombstone time on rel or any ancestor, and 0 when none exists, so 0 also
    /// means no tombstone.
    /// </summary>
    private long FindNewestCoveringTombstoneLocked(string rel)
    {
        var newest = 0L;
        foreach (var tombstone in _state.Tombstones)
        {
            if (IsSameOrChild(rel, tombstone.Key) && tombstone.Value > newest)
                newest = tombstone.Value;
        }
        return newest;
    }

    /// <summary>
    /// Skips when rel or an ancestor already has a tombstone at or after deleteNs, otherwise stores
    /// the later time and drops descendant tombstones whatever their times. Example: "a/x"=700 then
    /// adding "a"=600 leaves only "a"=600.
    /// </summary>
    private void AddTombstoneLocked(string rel, long deleteNs)
    {
        var parent = _state.Tombstones
            .Where(item => IsSameOrChild(rel, item.Key))
            .OrderByDescending(item => item.Value)
            .FirstOrDefault();
        if (!string.IsNullOrEmpty(parent.Key) && parent.Value >= deleteNs)
            return;
        if (!_state.Tombstones.TryGetValue(rel, out var existing) || deleteNs > existing)
            _state.Tombstones[rel] = deleteNs;
        foreach (var child in _state.Tombstones.Keys.ToArray())
        {
            if (!child.Equals(rel, StringComparison.OrdinalIgnoreCase) && IsSameOrChild(child, rel))
                _state.Tombstones.Remove(child);
        }
    }

    /// <summary>
    /// Removes tombstones on rel's ancestors and descendants without looking at their times, and
    /// reports whether any went.
    /// </summary>
    private bool ClearRelatedTombstonesLocked(string rel)
    {
        var cleared = false;
        foreach (var existing in _state.Tombstones.Keys.ToArray())
        {
            if (IsSameOrChild(rel, existing) || IsSameOrChild(existing, rel))
            {
                _state.Tombstones.Remove(existing);
                cleared = true;
            }
        }
        return cleared;
    }

    private void RemoveKnownTreeLocked(string rel)
    {
        foreach (var existing in _state.KnownFiles.Keys.ToArray())
        {
            if (IsSameOrChild(existing, rel))
                _state.KnownFiles.Remove(existing);
        }
    }

    private void RemovePendingUploadTreeLocked(string rel)
    {
        foreach (var existing in _state.PendingUploads.Keys.ToArray())
        {
            if (IsSameOrChild(existing, rel))
            {
                _state.PendingUploads.Remove(existing);
                _pendingUploadRevisions.Remove(existing);
            }
        }
    }

    private bool PruneExpiredTombstonesLocked(long nowNs)
    {
        // Thirty days is 2,592,000 seconds, or 2,592,000,000,000,000 ns; only tombstones strictly
        // older than the cutoff are removed.
        var retentionNs = (long)(TombstoneRetention.TotalSeconds * 1_000_000_000);
        var cutoff = nowNs - retentionNs;
        bool pruned = false;
        foreach (var existing in _state.Tombstones.ToArray())
        {
            if (existing.Value < cutoff)
            {
                _state.Tombstones.Remove(existing.Key);
                pruned = true;
            }
        }
        return pruned;
    }

    private void MarkDirtyLocked()
    {
        // After Dispose changes stay in memory and only the final save in Dispose can write them.
        if (_disposed) return;
        _dirty = true;
        // Each call restarts the 750 ms countdown, so a burst of changes produces one save 750 ms
        // after the last.
        _saveTimer.Change(750, Timeout.Infinite);
    }

    private void SaveNow()
    {
        lock (_saveFileGate)
        {
            StateDocument? snapshot;
            lock (_gate)
            {
                // Both checks return without writing whenever nothing is dirty, disposed or not.
                if (_disposed && !_dirty)
                    return;
                if (!_dirty)
                    return;
                // Copies let serialization and file I/O run outside _gate while other threads keep
                // changing the live state.
                snapshot = new StateDocument
                {
                    Version = _state.Version,
                    SyncRoot = _state.SyncRoot,
                    KnownFiles = new Dictionary<string, long>(_state.KnownFiles, StringComparer.OrdinalIgnoreCase),
                    Tombstones = new Dictionary<string, long>(_state.Tombstones, StringComparer.OrdinalIgnoreCase),
                    PendingUploads = new Dictionary<string, long>(_state.PendingUploads, StringComparer.OrdinalIgnoreCase),
                };
                // Cleared before the write, so a change made during the write sets it again and
                // rearms the timer instead of being lost.
                _dirty = false;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
                var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true });
                // The JSON goes to a per-process temp file first and replaces the state file by a
                // single move, so the old file stays whole until the new one is complete.
                var tmp = _statePath + ".tmp." + Environment.ProcessId;
                File.WriteAllText(tmp, json);
                File.Move(tmp, _statePath, true);
                // Success — _dirty stays false until the next MarkDirtyLocked.
            }
            catch
            {
                // Restore the dirty flag and retry later, unless we have been
                // disposed in the meantime.
                lock (_gate)
                {
                    if (!_disposed)
                    {
                        _dirty = true;
                        _saveTimer.Change(2000, Timeout.Infinite);
                    }
                }
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Setting the flag first stops MarkDirtyLocked from rearming the timer while shutdown
            // proceeds.
            _disposed = true;
        }

        try
        {
            _saveTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }
        catch
        {
        }

        // This final save writes anything still dirty; a timer callback already running is
        // serialized against it by _saveFileGate.
        SaveNow();
        _saveTimer.Dispose();
    }

    /// <summary>
    /// MtimeNs is compared with recorded values, while LocalChangeNs is compared with tombstones to
    /// decide whether a file predates its deletion.
    /// </summary>
    internal readonly record struct DiskFileStamp(long MtimeNs, long LocalChangeNs);

    /// <summary>
    /// BlockedMissingCount is nonzero only when the mass-disappearance guard stopped the pass, in
    /// which case the lists stay empty.
    /// </summary>
    internal sealed class ReconcileResult
    {
        public List<(string Rel, long DeleteNs)> MissingFiles { get; } = new();
        public List<string> NewOrChangedFiles { get; } = new();
        public List<string> StaleFiles { get; } = new();
        public int KnownFileCount { get; set; }
        public int BlockedMissingCount { get; set; }
        public int RoundedMtimeMatches { get; set; }
    }

    /// <summary>
    /// The shape written to and read from the JSON file; LoadState sets Version to 2 on every
    /// successful load.
    /// </summary>
    private sealed class StateDocument
    {
        public int Version { get; set; } = 2;
        public string SyncRoot { get; set; } = "";
        public Dictionary<string, long> KnownFiles { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, long> Tombstones { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, long> PendingUploads { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }
}
