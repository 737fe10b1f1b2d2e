using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TalbeLio.Engine.IO;

/// <summary>
/// lstat/fstat through libc <c>statx</c>, whose struct layout is the same on every Linux
/// architecture (x64 and arm64 alike), unlike <c>struct stat</c>.
/// </summary>
internal static class LinuxStat
{
    internal readonly record struct Result(
        uint Mode, long Size, long MtimeSec, long MtimeNsec,
        uint DevMajor, uint DevMinor, ulong Inode, uint LinkCount, long Blocks);

    private const int AtFdCwd = -100;
    private const int AtSymlinkNoFollow = 0x100;
    private const int AtEmptyPath = 0x1000;
    private const uint StatxBasicStats = 0x7FF;
    private const int StatxSize = 256;

    [DllImport("libc", EntryPoint = "statx", SetLastError = true)]
    private static extern unsafe int StatX(int dirfd, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, uint mask, byte* buffer);

    /// <summary>False when libc or its statx is missing; callers then use the managed fallbacks.</summary>
    public static bool Available => s_available ??= Probe();
    private static bool? s_available;

    private static bool Probe()
    {
        if (!OperatingSystem.IsLinux()) return false;
        try { return Call(AtFdCwd, "/", AtSymlinkNoFollow, out _); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    /// <summary>lstat semantics: a link is reported as itself, never followed.</summary>
    public static bool TryStat(string path, out Result result)
    {
        result = default;
        return Available && Call(AtFdCwd, path, AtSymlinkNoFollow, out result);
    }

    public static bool TryFStat(SafeFileHandle handle, out Result result)
    {
        result = default;
        if (!Available || handle.IsInvalid || handle.IsClosed) return false;
        var added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            return Call((int)handle.DangerousGetHandle(), string.Empty, AtEmptyPath, out result);
        }
        finally
        {
            if (added) handle.DangerousRelease();
        }
    }

    private static unsafe bool Call(int dirfd, string path, int flags, out Result result)
    {
        result = default;
        var buffer = stackalloc byte[StatxSize];
        if (StatX(dirfd, path, flags, StatxBasicStats, buffer) != 0) return false;
        var s = new ReadOnlySpan<byte>(buffer, StatxSize);
        // struct statx offsets: nlink 16, mode 28, ino 32, size 40, blocks 48, mtime 112 (sec) / 120 (nsec),
        // dev_major 136, dev_minor 140.
        result = new Result(
            Mode: MemoryMarshal.Read<ushort>(s[28..]),
            Size: MemoryMarshal.Read<long>(s[40..]),
            MtimeSec: MemoryMarshal.Read<long>(s[112..]),
            MtimeNsec: MemoryMarshal.Read<uint>(s[120..]),
            DevMajor: MemoryMarshal.Read<uint>(s[136..]),
            DevMinor: MemoryMarshal.Read<uint>(s[140..]),
            Inode: MemoryMarshal.Read<ulong>(s[32..]),
            LinkCount: MemoryMarshal.Read<uint>(s[16..]),
            Blocks: MemoryMarshal.Read<long>(s[48..]));
        return true;
    }
}
