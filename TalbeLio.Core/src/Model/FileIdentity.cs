namespace TalbeLio.Core.Model;

/// <summary>
/// A file's stable identity as reported by the filesystem — the pair that survives renames and is
/// shared by hardlinks. Used to de-duplicate hardlinks and to prove, at delete time, that the path we
/// validated is the same underlying object we intend to act on (closes the stat-then-delete TOCTOU).
/// </summary>
/// <remarks>
/// POSIX populates <see cref="VolumeId"/> (<c>st_dev</c>) and <see cref="FileIndex"/> (<c>st_ino</c>)
/// and leaves <see cref="FileIndexHigh"/> at 0.
/// </remarks>
public readonly record struct FileIdentity(ulong VolumeId, ulong FileIndex, ulong FileIndexHigh = 0)
{
    /// <summary>
    /// The high part prints unpadded and the low part is padded to 16 hex digits. For example,
    /// (0x2a, 5, 0) gives "2a:00000000000000005".
    /// </summary>
    public override string ToString() => $"{VolumeId:x}:{FileIndexHigh:x}{FileIndex:x16}";
}
