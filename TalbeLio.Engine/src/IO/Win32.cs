/*
 * Windows file-system calls for the engine. Callers open a path with CreateFile under the flags
 * below, read its size and identity through GetFileInformationByHandle, and rename or delete
 * through SetFileInformationByHandle with the matching class value. Extended puts every path in
 * the \\?\ form before it reaches the API. NamedDataStreams walks a file's alternate data streams
 * with a find handle it closes itself.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TalbeLio.Engine.IO;

/// <summary>kernel32 shim for the Windows branches of <see cref="PhysicalFileSystem"/>.</summary>
internal static class Win32
{
    /// <summary>
    /// Access rights and share flags, as the Win32 headers define them; they are OR-ed into
    /// CreateFile's desiredAccess and shareMode.
    /// </summary>
    public const uint FILE_READ_ATTRIBUTES = 0x0080;
    public const uint DELETE = 0x00010000;
    public const uint FILE_SHARE_READ = 0x1;
    public const uint FILE_SHARE_WRITE = 0x2;
    public const uint FILE_SHARE_DELETE = 0x4;
    public const uint OPEN_EXISTING = 3;
    /// <summary>
    /// CreateFile needs BACKUP_SEMANTICS to open a directory handle at all; OPEN_REPARSE_POINT
    /// opens a link itself rather than its target.
    /// </summary>
    public const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    public const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
    public const uint FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000;

    /// <summary>FILE_INFO_BY_HANDLE_CLASS values.</summary>
    public const int FileRenameInfo = 3;
    public const int FileDispositionInfo = 4;

    /// <summary>
    /// Two 32-bit halves of a count of 100-ns ticks since 1601; the value is ((ulong)High &lt;&lt;
    /// 32) | Low.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FILETIME
    {
        public uint Low;
        public uint High;
    }

    /// <summary>
    /// Field order must match the native structure, since it is marshalled in sequence. Size is
    /// (FileSizeHigh &lt;&lt; 32) | FileSizeLow, so High 1, Low 0 gives 4294967296 bytes.
    /// VolumeSerialNumber with the two index halves identifies the file on its volume.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BY_HANDLE_FILE_INFORMATION
    {
        public uint FileAttributes;
        public FILETIME CreationTime;
        public FILETIME LastAccessTime;
        public FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    /// <summary>
    /// StreamName is a fixed inline buffer of MAX_PATH + 36 = 296 chars; ByValTStr reads it up to
    /// the first NUL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WIN32_FIND_STREAM_DATA
    {
        public long StreamSize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260 + 36)]
        public string StreamName;
    }

    /// <summary>The <c>\\?\</c> form, which lifts MAX_PATH and turns off name rewriting.</summary>
    public static string Extended(string path) =>
        path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path
        : path.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + path[2..]
        : @"\\?\" + path;

    /// <summary>
    /// With SetLastError, a failure comes back as an invalid SafeFileHandle, and
    /// Marshal.GetLastWin32Error gives the reason.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern SafeFileHandle CreateFile(
        string fileName, uint desiredAccess, uint shareMode, nint securityAttributes,
        uint creationDisposition, uint flagsAndAttributes, nint templateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetFileInformationByHandle(SafeFileHandle file, out BY_HANDLE_FILE_INFORMATION information);

    /// <summary>
    /// Returns the low 32 bits and puts the high bits in fileSizeHigh; a low part of 0xFFFFFFFF is
    /// an error only when the last error is set.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetCompressedFileSizeW", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint GetCompressedFileSize(string fileName, out uint fileSizeHigh);

    /// <summary>
    /// Cluster size is sectorsPerCluster * bytesPerSector, for example 8 * 512 = 4096 bytes.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceW", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetDiskFreeSpace(
        string rootPathName, out uint sectorsPerCluster, out uint bytesPerSector,
        out uint numberOfFreeClusters, out uint totalNumberOfClusters);

    /// <summary>
    /// information points to an unmanaged buffer of bufferSize bytes, laid out for
    /// informationClass.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetFileInformationByHandle(SafeFileHandle file, int informationClass, nint information, uint bufferSize);

    /// <summary>
    /// Returns INVALID_HANDLE_VALUE (-1) on failure; a valid handle must be passed to FindClose.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "FindFirstStreamW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint FindFirstStream(string fileName, int infoLevel, out WIN32_FIND_STREAM_DATA data, uint flags);

    [DllImport("kernel32.dll", EntryPoint = "FindNextStreamW", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FindNextStream(nint find, out WIN32_FIND_STREAM_DATA data);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FindClose(nint find);

    /// <summary>
    /// Bare names of the file's named data streams: <c>:Zone.Identifier:$DATA</c> yields
    /// <c>Zone.Identifier</c>; the unnamed main stream is left out.
    /// </summary>
    public static IEnumerable<string> NamedDataStreams(string path)
    {
        // The find is started only when enumeration begins, because this is an iterator. Info
        // level 0 is the only one the API accepts.
        var find = FindFirstStream(Extended(path), 0 /* FindStreamInfoStandard */, out var data, 0);
        // A missing file or any other failure also lands here, so the caller gets an empty
        // sequence rather than an exception.
        if (find == -1)
        {
            yield break; // no streams, or the volume has none (FAT)
        }

        // The finally also runs when a consumer stops early and disposes the enumerator, so the
        // find handle is closed in that case too.
        try
        {
            do
            {
                // Names come as ":name:$DATA"; the main stream is "::$DATA".
                var name = data.StreamName;
                const string suffix = ":$DATA";
                // "::$DATA" has length 7 = 1 + 6 and fails the length test, which is how the main
                // stream is skipped. ":Zone.Identifier:$DATA" passes, and slicing off the leading
                // ':' and the 6-char suffix leaves "Zone.Identifier".
                if (name.StartsWith(':') && name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                    && name.Length > 1 + suffix.Length)
                {
                    yield return name[1..^suffix.Length];
                }
            }
            while (FindNextStream(find, out data));
        }
        finally
        {
            FindClose(find);
        }
    }
}
