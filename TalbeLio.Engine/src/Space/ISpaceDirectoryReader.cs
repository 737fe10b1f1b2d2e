using TalbeLio.Engine.IO;

namespace TalbeLio.Engine.Space;

/// <summary>
/// Enumerates a directory for read-only size accounting. Deliberately separate from
/// <see cref="IFileSystem"/>, so space accounting gets its own seam.
/// </summary>
public interface ISpaceDirectoryReader
{
    /// <summary>
    /// Read one directory level's immediate children into <paramref name="into"/>. Returns false
    /// when the directory cannot be accounted.
    /// </summary>
    bool TryRead(string directory, List<SpaceEntry> into);

    /// <summary>
    /// The filesystem cluster (allocation unit) size backing <paramref name="path"/>, in bytes, or
    /// 0 if unknown.
    /// </summary>
    long ClusterSize(string path);

    char Separator { get; }
}
