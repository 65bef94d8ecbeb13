namespace Melvevik.Core;

/// <summary>File times as Unix nanoseconds, kept by the file system in 100 ns ticks.</summary>
internal static class TimeUtil
{
    /// <summary>Sets the file's last-write time (UTC), truncated to its 100 ns tick.</summary>
    public static void SetMtimeNs(string path, long mtimeNs)
        => File.SetLastWriteTimeUtc(path, DateTime.UnixEpoch.AddTicks(mtimeNs / 100));

    /// <summary>
    /// The 100 ns timestamp contract: both times fall in the same tick, the rule that
    /// <see cref="SetMtimeNs"/> truncates by, so a time set from a recorded value matches it.
    /// </summary>
    public static bool DiskMtimeMatchesRecorded(long diskMtimeNs, long recordedMtimeNs)
        => diskMtimeNs / 100 == recordedMtimeNs / 100;
}
