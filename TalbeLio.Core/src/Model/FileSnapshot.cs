namespace TalbeLio.Core.Model;

/// <summary>Immutable facts about a filesystem object, captured at scan time. <paramref name="Identity"/>
/// is non-null once resolution succeeds. The unknown states are encoded explicitly:
/// <list type="bullet">
///   <item><description><c>LinkCount = 0</c> — link count not yet resolved.
///   Reclaimability is unknown and the caller MUST NOT treat this snapshot as reclaimable.</description></item>
///   <item><description><c>AllocatedBytes = null</c> — allocated physical space not yet resolved.
///   <c>ReclaimableBytes</c> falls back to <c>SizeBytes</c> for an unresolved file so a caller cannot
///   under-count save potential by reading 0.</description></item>
/// </list>
/// </summary>
public sealed record FileSnapshot(
    string Path,
    long SizeBytes,
    DateTimeOffset LastWriteUtc,
    FileIdentity? Identity,
    int LinkCount = 1,
    long? AllocatedBytes = null)
{
    /// <summary>Bytes deleting this file would actually free right now. 0 for a hardlinked (shared)
    /// file; otherwise <see cref="AllocatedBytes"/> once resolved.
    /// <c>null</c> AllocatedBytes = unresolved: report SizeBytes (worst case) rather than under-count.</summary>
    public long ReclaimableBytes => LinkCount <= 1 ? (AllocatedBytes ?? SizeBytes) : 0;
}
