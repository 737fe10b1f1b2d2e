/*
 * Wraps the portable directory reader and, for the entries that read just appended, replaces each
 * regular file's allocated size with the figure the file system reports for that file. Directories
 * and reparse points keep whatever the portable reader set. ClusterSize asks Windows for the
 * cluster size of the volume holding a path.
 */
using System.Runtime.Versioning;
using TalbeLio.Engine.IO;
using TalbeLio.Engine.Space;
using TalbeLio.Windows.Platform.Native;

namespace TalbeLio.Windows.Platform.Space;

/// <summary>
/// The portable directory read, with each file's allocated size on disk (compressed and sparse
/// files counted by what they occupy, rounded to whole clusters).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSpaceDirectoryReader : ISpaceDirectoryReader
{
    private readonly PortableSpaceDirectoryReader _portableReader = new();
    private readonly PhysicalFileSystem _fs = new();

    public char Separator => '\\';

    public bool TryRead(string directory, List<SpaceEntry> into)
    {
        // Entries before this index belong to earlier calls and are left untouched; only this
        // call's additions are adjusted.
        var first = into.Count;
        if (!_portableReader.TryRead(directory, into))
        {
            return false;
        }
        for (var i = first; i < into.Count; i++)
        {
            var e = into[i];
            if (!e.IsDirectory && !e.IsReparsePoint)
            {
                // Entries are records, so the adjusted copy is written back into the same slot
                // with a with-expression.
                into[i] = e with { AllocatedBytes = _fs.GetAllocatedSize(Path.Combine(directory, e.Name)) };
            }
        }
        return true;
    }

    /// <summary>
    /// Bytes per cluster is sectors per cluster times bytes per sector, for example 8 × 512 = 4096,
    /// multiplied as long. A path without a root, or a failed query, gives 0.
    /// </summary>
    public long ClusterSize(string path)
        => Path.GetPathRoot(path) is { Length: > 0 } root
           && NativeMethods.GetDiskFreeSpace(root, out var sectorsPerCluster, out var bytesPerSector, out _, out _)
            ? (long)sectorsPerCluster * bytesPerSector
            : 0;
}
