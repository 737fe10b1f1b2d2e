using TalbeLio.Core.Model;

namespace TalbeLio.Engine.IO;

/// <summary>
/// The one gateway to the filesystem. Everything above it is written against this interface so
/// staging logic and journal replay are testable with an in-memory fake.
/// </summary>
public interface IFileSystem
{
    /// <summary>Entries of one directory.</summary>
    IEnumerable<FsEntry> EnumerateDirectory(string directory);

    /// <summary>Single-entry lookup.</summary>
    FsEntry? GetEntry(string path);

    /// <summary>
    /// Returns the identity for the path, or null on failure, along with its link count.
    /// </summary>
    FileIdentity? GetIdentity(string path, out int linkCount);

    /// <summary>Opens a file for reading.</summary>
    Stream OpenRead(string path);

    /// <summary>
    /// Size on disk of <paramref name="path"/>; null where allocated size is unknowable.
    /// </summary>
    long? GetAllocatedSize(string path);

    /// <summary>Free bytes on the volume holding <paramref name="path"/>; null if unknowable.</summary>
    long? GetFreeSpace(string path);

    /// <summary>Move without overwrite.</summary>
    MoveOutcome MoveFileNoReplace(string source, string destination, FileIdentity? expected);

    /// <summary>Copy for cross-volume moves; must not overwrite.</summary>
    void CopyFileNoReplace(string source, string destination);

    /// <summary>
    /// Exclusive lease on a source for cross-volume moves. Delete the source only through
    /// <see cref="ISourceLease.DeleteSource"/>.
    /// </summary>
    ISourceLease? OpenSourceLease(string path, out MoveOutcome failure);

    void CreateDirectory(string path);
    void DeleteFile(string path);

    /// <returns>True if removed; false when the directory is missing or no longer empty (preserved).</returns>
    bool TryDeleteEmptyDirectory(string path);

    char DirectorySeparator { get; }
}
