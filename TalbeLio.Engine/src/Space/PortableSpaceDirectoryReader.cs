using System.IO.Enumeration;
using TalbeLio.Core.Model;
using TalbeLio.Engine.IO;

namespace TalbeLio.Engine.Space;

// Slim directory-entry value for the space analyzer: the fields come from
// the same directory read that enumerates the entry, optionally enriched
// with the file's identity and link count.
public readonly record struct SpaceEntry(
    string Name, bool IsDirectory, long Length, long? AllocatedBytes, FileAttributes Attributes,
    // Optional: no identity and one link until the reader enriches the entry.
    FileIdentity? Identity = null, int LinkCount = 1)
{
    // Windows attribute bits that FileAttributes does not name.
    private const FileAttributes RecallOnOpen = (FileAttributes)0x0004_0000;
    private const FileAttributes Unpinned = (FileAttributes)0x0010_0000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x0040_0000;

    public bool IsReparsePoint => (Attributes & FileAttributes.ReparsePoint) != 0;
    // A pinned file is kept on the device, so its bytes are on disk and it is no placeholder.
    public bool IsCloudPlaceholder =>
        (Attributes & (FileAttributes.Offline | RecallOnOpen | Unpinned | RecallOnDataAccess)) != 0;
    public bool IsSpecial => (Attributes & FileAttributes.Device) != 0;
}

/// <summary>
/// The portable space directory reader: enumerates one directory level and
/// enriches each file entry with its identity and link count (Windows: the
/// engine PhysicalFileSystem lookup; Linux: a stat of the file).
/// </summary>
public sealed class PortableSpaceDirectoryReader : ISpaceDirectoryReader
{
    public char Separator => Path.DirectorySeparatorChar;

    public bool TryRead(string directory, List<SpaceEntry> into)
    {
        try
        {
            // Each enumerated entry is mapped into a slim value on the
            // enumeration thread, so the FileSystemEntry views are only
            // valid there; nothing escapes the transform.
            foreach (var entry in new FileSystemEnumerable<SpaceEntry>(directory, Transform, Options))
                into.Add(Enrich(directory, entry));
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // An unreadable directory is reported to the caller as a
            // failed read rather than thrown.
            return false;
        }
    }

    private static readonly EnumerationOptions Options = new()
    {
        RecurseSubdirectories = false, IgnoreInaccessible = false,
        AttributesToSkip = FileAttributes.None,
        ReturnSpecialDirectories = false, BufferSize = 64 * 1024,
    };

    // One reusable engine lookup for every enumerated file on Windows.
    private static readonly PhysicalFileSystem IdentityProbe = new();

    private static SpaceEntry Transform(ref FileSystemEntry e)
    {
        var attributes = e.Attributes;
        bool isDirectory = e.IsDirectory;
        bool reparse = (attributes & FileAttributes.ReparsePoint) != 0;
        return new SpaceEntry(
            e.FileName.ToString(),
            IsDirectory: isDirectory && !reparse,
            Length: isDirectory ? 0 : e.Length, AllocatedBytes: null, attributes);
    }

    private static SpaceEntry Enrich(string directory, SpaceEntry e)
    {
        // Directories and reparse points need no identity.
        if (e.IsDirectory || e.IsReparsePoint) return e;
        var full = Path.Combine(directory, e.Name);
        if (OperatingSystem.IsWindows())
        {
            // Windows files the probe cannot identify keep the defaults: no identity and one link.
            var identity = IdentityProbe.GetIdentity(full, out int links);
            if (identity is { } id)
                return e with { Identity = id, LinkCount = links };
            return e;
        }
        // Other platforms get no identity, so every file counts as its own data.
        if (!OperatingSystem.IsLinux()) return e;
        if (!LinuxStat.TryStat(full, out var stat)) return e;
        // The high four bits of st_mode hold the file type: 0xA000 is a symbolic link and 0x8000 a
        // regular file.
        var fileType = stat.Mode & 0xF000;
        // Symbolic link: report it as a reparse point.
        if (fileType == 0xA000)
            return e with { Attributes = e.Attributes | FileAttributes.ReparsePoint };
        // Anything but a regular file is special.
        if (fileType != 0x8000)
            return e with { Attributes = e.Attributes | FileAttributes.Device };
        return e with
        {
            Length = stat.Size,
            AllocatedBytes = stat.Blocks * 512L,
            Identity = new FileIdentity(((ulong)stat.DevMajor << 32) | stat.DevMinor, stat.Inode, 0),
            LinkCount = (int)Math.Min((ulong)int.MaxValue, stat.LinkCount),
        };
    }

    public long ClusterSize(string path)
    {
        _ = path;
        // Linux reports 0, which fits the allocated bytes already coming from stat; elsewhere a
        // fixed 4096 is used.
        return OperatingSystem.IsLinux() ? 0 : 4096;
    }
}
