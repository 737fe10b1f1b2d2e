/*
 * Implements the engine's file-system interface over the host OS, choosing Windows or Linux code
 * at run time. Listing and lookups turn native metadata into FsEntry records, preferring a libc
 * lstat on Linux and falling back to FileSystemInfo attributes otherwise. Moves and copies are
 * built around file identity (volume plus file index, or device plus inode): the caller passes the
 * identity it saw earlier, and a move returns SourceChanged when the identity it can read at the
 * path differs. HandleSourceLease keeps one open handle on a source so that snapshot, hashed copy
 * and delete act on the same object; its holder must dispose it.
 */
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using TalbeLio.Core.Model;
using Microsoft.Win32.SafeHandles;

namespace TalbeLio.Engine.IO;

public sealed class PhysicalFileSystem : IFileSystem
{
    public char DirectorySeparator => Path.DirectorySeparatorChar;

    // Per-volume cluster-size cache: a volume has one cluster size for its whole life,
    // so one query per volume suffices.
    private readonly ConcurrentDictionary<string, long> _clusterSizes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Shared listing options: inaccessible entries are skipped rather than thrown,
    /// AttributesToSkip is None so hidden and system entries are listed too, and Simple matching
    /// makes "*" match every name.
    /// </summary>
    private static readonly EnumerationOptions EnumOptions = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.None,
        ReturnSpecialDirectories = false,
        MatchType = MatchType.Simple
    };

    /// <summary>
    /// Yields the immediate children of a directory; a missing or unreadable directory gives an
    /// empty sequence, and an error partway through ends the listing after the entries already
    /// yielded.
    /// </summary>
    public IEnumerable<FsEntry> EnumerateDirectory(string directory)
    {
        IEnumerable<FileSystemInfo> infos;
        try
        {
            infos = new DirectoryInfo(directory).EnumerateFileSystemInfos("*", EnumOptions);
        }
        catch (UnauthorizedAccessException)
        {
            yield break;
        }
        catch (IOException)
        {
            yield break;
        }

        // A yield return cannot sit inside a try that has a catch, so the enumerator is driven by
        // hand: each entry is fetched inside the try and yielded after it. Enumeration is lazy, so
        // access errors can surface here at MoveNext rather than at the call above.
        using var enumerator = infos.GetEnumerator();
        while (true)
        {
            FsEntry? entry;
            try
            {
                if (!enumerator.MoveNext())
                {
                    break;
                }

                entry = FromInfo(enumerator.Current);
                if (entry is null)
                {
                    // FromInfo currently never returns null, but a null entry would be skipped
                    // here rather than yielded.
                    continue;
                }
            }
            catch (UnauthorizedAccessException)
            {
                break;
            }
            catch (IOException)
            {
                break;
            }

            yield return entry;
        }
    }

    /// <summary>
    /// If the Linux stat fails or libc is unavailable, the entry is built from the FileSystemInfo
    /// attributes instead.
    /// </summary>
    private static FsEntry? FromInfo(FileSystemInfo info)
    {
        // On Linux one lstat gives type, identity, size, and mtime without opening a handle;
        // symlinks are still reported as links with their own attributes.
        if (OperatingSystem.IsLinux() && LinuxStat.TryStat(info.FullName, out var st))
        {
            return FromStat(info.FullName, info.Name, st);
        }

        var attributes = info.Attributes;
        var isLink = (attributes & FileAttributes.ReparsePoint) != 0;
        var isDir = (attributes & FileAttributes.Directory) != 0;
        // Only regular files carry a size.
        var length = !isDir && info is FileInfo f && !isLink ? SafeLength(f) : 0;
        return new FsEntry(info.FullName, info.Name, isDir, length, info.LastWriteTimeUtc, attributes, isLink);
    }

    /// <summary>
    /// Maps the stat mode's file-type bits to FileAttributes. Size is kept only for regular files.
    /// The mtime is whole seconds plus nanoseconds turned into 100 ns ticks, so 250 ns adds 2 ticks
    /// and the remaining 50 ns are dropped.
    /// </summary>
    private static FsEntry FromStat(string path, string name, in LinuxStat.Result st)
    {
        var type = st.Mode & 0xF000; // S_IFMT
        var isLink = type == 0xA000;   // S_IFLNK
        var isDir = type == 0x4000;    // S_IFDIR
        var isRegular = type == 0x8000; // S_IFREG
        var attributes = (isDir ? FileAttributes.Directory : FileAttributes.Normal)
            | (isLink ? FileAttributes.ReparsePoint : 0);
        if (!isRegular && !isDir && !isLink)
        {
            attributes |= FileAttributes.Device; // sockets, FIFOs, block/char devices
        }

        return new FsEntry(
            path,
            name,
            isDir,
            isRegular ? st.Size : 0,
            DateTimeOffset.FromUnixTimeSeconds(st.MtimeSec).AddTicks(st.MtimeNsec / 100),
            attributes,
            isLink);
    }

    private static long SafeLength(FileInfo fi)
    {
        try { return fi.Length; }
        catch (IOException) { return 0; }
    }

    /// <summary>
    /// Returns null when nothing is at the path or it cannot be read; links are reported as links,
    /// not followed.
    /// </summary>
    public FsEntry? GetEntry(string path)
    {
        if (OperatingSystem.IsLinux())
        {
            if (LinuxStat.TryStat(path, out var st))
            {
                return FromStat(path, Path.GetFileName(path), st);
            }

            if (LinuxStat.Available)
            {
                return null; // kernel answered: nothing at that path
            }
            // libc unavailable — fall through to the FileInfo path below
        }

        FileSystemInfo info = new FileInfo(path);
        try
        {
            var attributes = info.Attributes;
            // The code treats an attribute value of -1 as nothing existing at the path.
            if (attributes == (FileAttributes)(-1))
            {
                return null;
            }

            if ((attributes & FileAttributes.Directory) != 0)
            {
                // Switching to DirectoryInfo makes both Exists and FromInfo treat the path as a
                // directory rather than a file.
                info = new DirectoryInfo(path);
            }

            // A link whose target is missing can report Exists as false; the reparse-point flag
            // keeps such a link reported.
            if (!info.Exists && (attributes & FileAttributes.ReparsePoint) == 0)
            {
                return null;
            }

            return FromInfo(info);
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// linkCount stays 1 when the identity cannot be read. The file index halves form one 64-bit
    /// value; on Linux the device is major shifted left 32 bits OR minor, so device 8:1 becomes
    /// 0x0000000800000001.
    /// </summary>
    public FileIdentity? GetIdentity(string path, out int linkCount)
    {
        linkCount = 1;
        if (OperatingSystem.IsWindows())
        {
            // Backup semantics let directories open too, and the reparse-point flag opens a link
            // itself instead of its target, so the identity is that of the name at the path.
            using var handle = Win32.CreateFile(
                Win32.Extended(path),
                Win32.FILE_READ_ATTRIBUTES,
                Win32.FILE_SHARE_READ | Win32.FILE_SHARE_WRITE | Win32.FILE_SHARE_DELETE,
                nint.Zero,
                Win32.OPEN_EXISTING,
                Win32.FILE_FLAG_BACKUP_SEMANTICS | Win32.FILE_FLAG_OPEN_REPARSE_POINT,
                nint.Zero);

            if (handle.IsInvalid || !Win32.GetFileInformationByHandle(handle, out var info))
            {
                return null;
            }

            linkCount = (int)info.NumberOfLinks;
            return new FileIdentity(info.VolumeSerialNumber, ((ulong)info.FileIndexHigh << 32) | info.FileIndexLow);
        }

        if (!LinuxStat.TryStat(path, out var st))
        {
            return null;
        }

        linkCount = (int)st.LinkCount;
        return new FileIdentity(((ulong)st.DevMajor << 32) | st.DevMinor, st.Inode);
    }

    /// <summary>
    /// Sharing write and delete lets other processes keep using or removing the file while it is
    /// read.
    /// </summary>
    public Stream OpenRead(string path) =>
        new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.Open,
            Access = FileAccess.Read,
            Share = FileShare.Read | FileShare.Write | FileShare.Delete,
            Options = FileOptions.SequentialScan,
            // 0 skips the internal buffer: callers pass their own copy buffer
            BufferSize = 0
        });

    /// <summary>
    /// Returns the space a file occupies on disk, or null when it cannot be queried.
    /// </summary>
    public long? GetAllocatedSize(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            var low = Win32.GetCompressedFileSize(Win32.Extended(path), out var high);
            // A low word of all ones is also a valid size, so failure is recognized only when the
            // last error is nonzero as well.
            if (low == uint.MaxValue && Marshal.GetLastPInvokeError() != 0)
            {
                return null;
            }

            var physical = ((long)high << 32) | low;
            var root = Path.GetPathRoot(path);
            if (string.IsNullOrEmpty(root))
            {
                return physical;
            }

            // A failed query caches 0, so that volume is never asked again and its sizes are
            // returned without rounding.
            var cluster = _clusterSizes.GetOrAdd(root, static r =>
                Win32.GetDiskFreeSpace(r, out var sectorsPerCluster, out var bytesPerSector, out _, out _)
                    ? (long)sectorsPerCluster * bytesPerSector
                    : 0);
            // Rounds up to whole clusters: a physical size of 5000 with 4096-byte clusters gives
            // (5000 + 4095) / 4096 * 4096 = 8192, while 0 stays 0.
            return cluster > 0 ? (physical + cluster - 1) / cluster * cluster : physical;
        }

        // lstat's st_blocks counts 512-byte units actually allocated, so no extra round-up.
        return LinuxStat.TryStat(path, out var st) ? st.Blocks * 512L : null;
    }

    /// <summary>
    /// Returns null when the path is invalid, no mount or drive matches, or the query throws.
    /// </summary>
    public long? GetFreeSpace(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (OperatingSystem.IsWindows())
            {
                return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
            }

            // Linux: longest-prefix type-blind mount match.
            var full = Path.GetFullPath(path);
            // The longest mount name that prefixes the path up to a separator is the most specific
            // mount containing it. For example, with "/" and "/home" mounted, "/home/x" picks
            // "/home" and "/homework" picks "/".
            return DriveInfo.GetDrives()
                .Where(d => full.StartsWith(d.Name, StringComparison.Ordinal)
                    && (full.Length == d.Name.Length || d.Name.EndsWith('/') || full[d.Name.Length] == '/'))
                .OrderByDescending(d => d.Name.Length)
                .FirstOrDefault()?.AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Moves a file without replacing an existing destination; expected, when given, is the
    /// identity the caller last saw for the source.
    /// </summary>
    public MoveOutcome MoveFileNoReplace(string source, string destination, FileIdentity? expected)
    {
        if (OperatingSystem.IsWindows())
        {
            return MoveWindows(source, destination, expected);
        }

        return MovePortable(source, destination, expected);
    }

    /// <summary>
    /// Checks run in order: existence, type, identity, volume, destination. Each check reads the
    /// path again, so they report the state at the time each one ran rather than a single atomic
    /// view.
    /// </summary>
    private MoveOutcome MovePortable(string source, string destination, FileIdentity? expected)
    {
        var src = GetEntry(source);
        if (src is null)
        {
            return MoveOutcome.NotFound;
        }

        // Only plain files are moved; a link or directory at the path counts as a changed source.
        if (src.IsLink || src.IsDirectory)
        {
            return MoveOutcome.SourceChanged;
        }

        // If the identity cannot be read, the comparison is skipped rather than failing the move.
        if (expected is { } before && GetIdentity(source, out _) is { } actual && actual != before)
        {
            return MoveOutcome.SourceChanged;
        }

        // A copy onto another filesystem gets a new identity, so the check below would always undo
        // it: as on Windows, that move is left to the caller's copy path.
        if (expected is not null && GetIdentity(source, out _)?.VolumeId is { } from
            && GetIdentity(Path.GetDirectoryName(destination)!, out _)?.VolumeId is { } to && from != to)
        {
            return MoveOutcome.CrossVolume;
        }

        if (GetEntry(destination) is not null)
        {
            return MoveOutcome.DestinationExists;
        }

        try
        {
            File.Move(source, destination, overwrite: false);
        }
        catch (FileNotFoundException) { return MoveOutcome.NotFound; }
        catch (DirectoryNotFoundException) { return MoveOutcome.NotFound; }
        catch (UnauthorizedAccessException) { return MoveOutcome.AccessDenied; }
        catch (IOException) when (File.Exists(destination)) { return MoveOutcome.DestinationExists; }
        catch (IOException) { return MoveOutcome.Failed; }

        // Degraded (non-atomic) path: re-verify the destination really is the file we validated.
        if (expected is { } after && GetIdentity(destination, out _) is { } got && got != after)
        {
            // Moves the file back to the source path; an IOException here is swallowed and
            // SourceChanged is still returned.
            try { File.Move(destination, source, overwrite: false); } catch (IOException) { }
            return MoveOutcome.SourceChanged;
        }

        return MoveOutcome.Moved;
    }

    /// <summary>
    /// Opens the source once and renames through that handle, so the object renamed is the one
    /// whose attributes and identity were just checked.
    /// </summary>
    private static unsafe MoveOutcome MoveWindows(string source, string destination, FileIdentity? expected)
    {
        // Delete access is what the handle rename needs. Omitting write sharing makes the open
        // fail while another handle holds write access, and blocks new writers while this handle
        // is open.
        using var handle = Win32.CreateFile(
            Win32.Extended(source),
            Win32.FILE_READ_ATTRIBUTES | Win32.DELETE | 0x00100000u, // SYNCHRONIZE
            Win32.FILE_SHARE_READ | Win32.FILE_SHARE_DELETE,
            nint.Zero,
            Win32.OPEN_EXISTING,
            Win32.FILE_FLAG_BACKUP_SEMANTICS | Win32.FILE_FLAG_OPEN_REPARSE_POINT,
            nint.Zero);

        if (handle.IsInvalid)
        {
            return MapError(Marshal.GetLastPInvokeError());
        }

        if (!Win32.GetFileInformationByHandle(handle, out var info))
        {
            return MoveOutcome.Failed;
        }

        var attributes = (FileAttributes)info.FileAttributes;
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
        {
            return MoveOutcome.SourceChanged;
        }

        // Offline and cloud-placeholder files (OFFLINE|RECALL_ON_OPEN|PINNED|UNPINNED|RECALL_ON_DATA_ACCESS)
        // are refused at the rename primitive.
        if ((attributes & FsEntry.CloudMask) != 0)
        {
            return MoveOutcome.SourceChanged;
        }

        var actual = new FileIdentity(
            info.VolumeSerialNumber,
            ((ulong)info.FileIndexHigh << 32) | info.FileIndexLow);
        if (expected is { } before && actual != before)
        {
            return MoveOutcome.SourceChanged;
        }

        // The rename buffer is laid out by pointer size: flags at offset 0, a pointer-sized field
        // at 8 (or 4), the name's byte length at 16 (or 8), and the UTF-16 name from offset 20 (or
        // 12). A 10-character name on 64-bit gives 20 + 20 + 2 = 42 bytes, the last 2 being a
        // zeroed terminator.
        var name = Win32.Extended(destination);
        var nameBytes = name.Length * 2;
        var structSize = IntPtr.Size == 8 ? 20 : 12;
        var bufferSize = structSize + nameBytes + 2;
        var buffer = Marshal.AllocHGlobal(bufferSize);
        try
        {
            // Zeroing the whole buffer also clears the padding and the terminator after the name.
            new Span<byte>((void*)buffer, bufferSize).Clear();
            Marshal.WriteInt32(buffer, 0, 0); // Flags: false = fail if destination exists
            Marshal.WriteIntPtr(buffer, IntPtr.Size == 8 ? 8 : 4, nint.Zero);
            Marshal.WriteInt32(buffer, IntPtr.Size == 8 ? 16 : 8, nameBytes);
            Marshal.Copy(name.ToCharArray(), 0, buffer + structSize, name.Length);

            if (!Win32.SetFileInformationByHandle(handle, Win32.FileRenameInfo, buffer, (uint)bufferSize))
            {
                return MapError(Marshal.GetLastPInvokeError());
            }

            return MoveOutcome.Moved;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Maps Win32 error codes to move outcomes; any code not listed becomes Failed.
    /// </summary>
    private static MoveOutcome MapError(int error) => error switch
    {
        2 or 3 => MoveOutcome.NotFound,
        5 => MoveOutcome.AccessDenied,
        0x20 or 0x21 => MoveOutcome.Locked,
        0x11 => MoveOutcome.CrossVolume,
        0x50 or 0xB7 => MoveOutcome.DestinationExists,
        _ => MoveOutcome.Failed
    };

    /// <summary>
    /// Creates the destination with CreateNew, so an existing file makes this throw rather than be
    /// overwritten.
    /// </summary>
    public void CopyFileNoReplace(string source, string destination)
    {
        using var input = OpenRead(source);
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough);
        input.CopyTo(output, 65536);
        output.Flush(flushToDisk: true); // durability handshake: fsync BEFORE the source vanishes
        output.Dispose();               // close before copying streams
        CopyAlternateStreams(source, destination);
        // The timestamp is set last, after the stream writes that would otherwise update it.
        File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(source));
    }

    /// <summary>
    /// Copies each named data stream of the source onto the destination; a destination stream that
    /// already exists makes the copy throw.
    /// </summary>
    internal static void CopyAlternateStreams(string source, string destination)
    {
        if (!OperatingSystem.IsWindows())
        {
            return; // POSIX has no alternate data streams
        }

        // Named data streams (e.g. Mark-of-the-Web zone ids) would otherwise be left behind.
        foreach (var stream in Win32.NamedDataStreams(source))
        {
            // Names containing a separator, colon or NUL are skipped so the stream path built
            // below cannot point elsewhere.
            if (stream.IndexOfAny([':', '\\', '/', '\0']) >= 0)
            {
                continue;
            }

            using var input = new FileStream(Win32.Extended(source) + ":" + stream, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var output = new FileStream(Win32.Extended(destination) + ":" + stream, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            input.CopyTo(output);
            output.Flush(flushToDisk: true);
        }
    }

    /// <summary>
    /// Returns an open lease on a regular file, or null with failure set to why none could be made.
    /// </summary>
    public ISourceLease? OpenSourceLease(string path, out MoveOutcome failure)
    {
        failure = MoveOutcome.Failed;
        if (OperatingSystem.IsWindows())
        {
            // GENERIC_READ lets the lease hash the content, DELETE allows delete-by-handle, and
            // without backup semantics a directory cannot be opened here at all.
            var handle = Win32.CreateFile(
                Win32.Extended(path),
                0x80000000u | Win32.FILE_READ_ATTRIBUTES | Win32.DELETE | 0x00100000u, // GENERIC_READ, SYNCHRONIZE
                Win32.FILE_SHARE_READ | Win32.FILE_SHARE_DELETE,
                nint.Zero,
                Win32.OPEN_EXISTING,
                Win32.FILE_FLAG_OPEN_REPARSE_POINT | Win32.FILE_FLAG_SEQUENTIAL_SCAN,
                nint.Zero);
            if (handle.IsInvalid)
            {
                failure = MapError(Marshal.GetLastPInvokeError());
                handle.Dispose();
                return null;
            }

            // The handle now belongs to the lease, so from here on disposing the lease closes it.
            var lease = new HandleSourceLease(path, handle, byHandle: true, this);
            if (lease.Snapshot() is not { IsRegularFile: true })
            {
                lease.Dispose();
                failure = MoveOutcome.SourceChanged;
                return null;
            }

            return lease;
        }

        // Linux: validate link type AND positional identity BEFORE opening — open() follows
        // symlinks, so an unchecked open would read the wrong file. The post-open fstat then
        // pins the handle to the validated identity; a replacement in between is caught by
        // the following Snapshot check.
        var entry = GetEntry(path);
        if (entry is null)
        {
            failure = MoveOutcome.NotFound;
            return null;
        }

        if (entry.IsLink || entry.IsDirectory || (entry.Attributes & FileAttributes.Device) != 0)
        {
            failure = MoveOutcome.SourceChanged;
            return null;
        }

        var validated = GetIdentity(path, out _);
        FileStream stream;
        try
        {
            stream = new FileStream(
                path,
                new FileStreamOptions
                {
                    Mode = FileMode.Open,
                    Access = FileAccess.Read,
                    Share = FileShare.Read | FileShare.Delete,
                    Options = FileOptions.SequentialScan,
                    BufferSize = 0 // hashing uses its own 64KB reads
                });
        }
        catch (FileNotFoundException) { failure = MoveOutcome.NotFound; return null; }
        catch (DirectoryNotFoundException) { failure = MoveOutcome.NotFound; return null; }
        catch (UnauthorizedAccessException) { failure = MoveOutcome.AccessDenied; return null; }
        catch (IOException) { failure = MoveOutcome.Locked; return null; }
        // byHandle is false: on Linux DeleteSource removes the file by path after an identity
        // check.
        var streamLease = new HandleSourceLease(path, stream, byHandle: false, this);

        var metadata = streamLease.Snapshot();
        if (!metadata.IsRegularFile || (validated is { } before && metadata.Identity is { } now && before != now))
        {
            streamLease.Dispose();
            failure = MoveOutcome.SourceChanged;
            return null;
        }

        return streamLease;
    }

    /// <summary>
    /// Owns one FileStream for the lease's lifetime; every member except Dispose throws once it is
    /// disposed.
    /// </summary>
    private sealed class HandleSourceLease : ISourceLease
    {
        private readonly FileStream _stream;
        private readonly PhysicalFileSystem _fs;
        private bool _disposed;

        /// <summary>
        /// Wraps a raw handle in an unbuffered, synchronous FileStream so reads and metadata
        /// queries go straight to that handle.
        /// </summary>
        public HandleSourceLease(string path, SafeFileHandle handle, bool byHandle, PhysicalFileSystem fs)
            : this(path, new FileStream(handle, FileAccess.Read, bufferSize: 0, isAsync: false), byHandle, fs)
        {
        }

        public HandleSourceLease(string path, FileStream stream, bool byHandle, PhysicalFileSystem fs)
        {
            Path = path;
            _stream = stream;
            DeletesByHandle = byHandle;
            _fs = fs;
        }

        public string Path { get; }
        /// <summary>
        /// Tells callers whether DeleteSource removes the file through the open handle (Windows) or
        /// by path.
        /// </summary>
        public bool DeletesByHandle { get; }

        /// <summary>
        /// Reads metadata from the open handle rather than the path; a failed read gives a null
        /// identity, size -1, a default time and not-regular.
        /// </summary>
        public SourceSnapshot Snapshot()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var handle = _stream.SafeFileHandle;
            if (OperatingSystem.IsWindows())
            {
                if (!Win32.GetFileInformationByHandle(handle, out var info))
                {
                    return new SourceSnapshot(null, -1, default, false);
                }

                var attrs = (FileAttributes)info.FileAttributes;
                var isRegular = (attrs & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) == 0
                                // and not offline or a cloud placeholder (same class MoveWindows refuses)
                                && (attrs & FsEntry.CloudMask) == 0;
                // The write time is a FILETIME in 100 ns units split into two halves and is
                // rejoined before conversion; the size halves are rejoined the same way, so high 1
                // and low 0 give 4294967296 bytes.
                var ticks = ((long)info.LastWriteTime.High << 32) | info.LastWriteTime.Low;
                return new SourceSnapshot(
                    new FileIdentity(info.VolumeSerialNumber, ((ulong)info.FileIndexHigh << 32) | info.FileIndexLow),
                    ((long)info.FileSizeHigh << 32) | info.FileSizeLow,
                    new DateTimeOffset(DateTime.FromFileTimeUtc(ticks)),
                    isRegular);
            }

            if (LinuxStat.TryFStat(handle, out var st))
            {
                var mtime = DateTimeOffset.FromUnixTimeSeconds(st.MtimeSec)
                    .AddTicks(st.MtimeNsec / 100);
                return new SourceSnapshot(
                    new FileIdentity(((ulong)st.DevMajor << 32) | st.DevMinor, st.Inode),
                    st.Size,
                    mtime,
                    (st.Mode & 0xF000) == 0x8000);
            }

            // No libc fstat on this POSIX host: fall back to an lstat of the path — links and
            // directories never count as regular files.
            var entry = _fs.GetEntry(Path);
            return entry is null
                ? new SourceSnapshot(null, -1, default, false)
                : new SourceSnapshot(
                    _fs.GetIdentity(Path, out _),
                    entry.Length,
                    entry.LastWriteUtc,
                    !entry.IsLink && !entry.IsDirectory);
        }

        /// <summary>
        /// Copies the leased content to a new file and returns its SHA-256 as 64 lowercase hex
        /// characters.
        /// </summary>
        public string CopyTo(string destination)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The time is taken before the copy; it stays default when the snapshot failed, and in
            // that case it is not applied.
            var sourceTime = Snapshot().LastWriteUtc;
            // Seeking to the start makes each call copy and hash the whole file, even after an
            // earlier read.
            _stream.Seek(0, SeekOrigin.Begin);
            using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
            {
                var buffer = new byte[65536];
                int read;
                while ((read = _stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The hash covers exactly the bytes written, so it describes the copy as
                    // produced.
                    hash.AppendData(buffer, 0, read);
                    output.Write(buffer, 0, read);
                }

                output.Flush(flushToDisk: true); // durability handshake: fsync BEFORE the source vanishes
            }

            CopyAlternateStreams(Path, destination);
            if (sourceTime != default)
            {
                File.SetLastWriteTimeUtc(destination, sourceTime.UtcDateTime);
            }

            return Convert.ToHexStringLower(hash.GetHashAndReset());
        }

        /// <summary>
        /// Removes the source and then disposes the lease; a failed check or call throws
        /// IOException and leaves the lease open.
        /// </summary>
        public void DeleteSource()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (OperatingSystem.IsWindows())
            {
                // Marks the open file for deletion through its handle; the file goes away when the
                // last handle closes, which is why Dispose follows.
                var disposition = Marshal.AllocHGlobal(4);
                try
                {
                    Marshal.WriteInt32(disposition, 0, 1);
                    if (!Win32.SetFileInformationByHandle(
                            _stream.SafeFileHandle,
                            Win32.FileDispositionInfo,
                            disposition,
                            1))
                    {
                        throw new IOException("delete-by-handle failed", Marshal.GetHRForLastWin32Error());
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(disposition);
                }

                Dispose();
            }
            else
            {
                // Identity-checked unlink: the path may have been replaced since the lease
                // validated it.
                var validated = Snapshot().Identity;
                var current = _fs.GetEntry(Path);
                if (current is null || current.IsLink || current.IsDirectory)
                {
                    throw new IOException("source-changed");
                }

                if (validated is { } before && _fs.GetIdentity(Path, out _) is { } now && now != before)
                {
                    throw new IOException("source-changed");
                }

                File.Delete(Path);
                Dispose();
            }
        }

        /// <summary>
        /// Safe to call more than once; only the first call closes the stream.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _stream.Dispose();
        }
    }

    public void CreateDirectory(string path) =>
        Directory.CreateDirectory(path);

    /// <summary>
    /// Removing a path that is already gone does nothing; directories are refused.
    /// </summary>
    public void DeleteFile(string path)
    {
        var entry = GetEntry(path);
        if (entry is null)
        {
            return; // idempotent: already gone
        }

        if (entry.IsDirectory)
        {
            throw new IOException("Refusing to delete a directory via DeleteFile.");
        }

        // On Windows a read-only file cannot be deleted, so the flag is cleared first; links are
        // left as they are.
        if (OperatingSystem.IsWindows() && !entry.IsLink && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0)
        {
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
        }

        File.Delete(path);
    }

    /// <summary>
    /// Deletes only an empty directory; a missing path also returns false, since its exception is
    /// an IOException.
    /// </summary>
    public bool TryDeleteEmptyDirectory(string path)
    {
        try
        {
            Directory.Delete(path, recursive: false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            return false; // not empty, or in use
        }
    }
}
