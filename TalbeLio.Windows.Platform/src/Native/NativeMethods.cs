/*
 * P/Invoke declarations grouped by Windows area: Recycle Bin, named pipes, System Restore, memory,
 * PDH counters, Restart Manager, volumes and indirect strings. Each structure's field order,
 * packing and fixed string sizes must match the native header, because the marshaller copies
 * fields by position. SHQueryRecycleBin is the one wrapper: it picks the packed or natural
 * structure by process bitness and copies the results into the natural one. Calls that open
 * something, such as a Restart Manager session or a PDH query, have a matching close declared
 * here.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace TalbeLio.Windows.Platform.Native;

/// <summary>Win32 entry points and structures used by the adapters.</summary>
[SupportedOSPlatform("windows")]
internal static class NativeMethods
{
    // ---- Recycle Bin (shellapi.h) ----

    /// <summary>
    /// shellapi.h byte-packs its structures on 32-bit Windows only (pshpack1 under !_WIN64), so
    /// this natural layout is the 64-bit one; <see cref="SHQueryRecycleBin"/> uses
    /// <see cref="SHQUERYRBINFO32"/> in a 32-bit process.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SHQUERYRBINFO
    {
        /// <summary>
        /// In this natural layout cbSize is followed by 4 bytes of padding, so i64Size sits at
        /// offset 8 and the structure is 24 bytes.
        /// </summary>
        public uint cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    /// <summary>
    /// With Pack = 1 there is no padding: 4 + 8 + 8 = 20 bytes, i64Size at offset 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct SHQUERYRBINFO32
    {
        public uint cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    /// <summary>
    /// Both imports bind the same entry point and differ only in the structure they pass.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHQueryRecycleBinW", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin64(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", EntryPoint = "SHQueryRecycleBinW", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin32(string? pszRootPath, ref SHQUERYRBINFO32 pSHQueryRBInfo);

    /// <summary>
    /// In a 64-bit process the caller's structure goes straight through, so the caller must set
    /// cbSize. In a 32-bit process this sets cbSize itself and copies back only the two counts. The
    /// HRESULT is returned as is.
    /// </summary>
    public static int SHQueryRecycleBin(string? rootPath, ref SHQUERYRBINFO info)
    {
        if (Environment.Is64BitProcess)
        {
            return SHQueryRecycleBin64(rootPath, ref info);
        }
        // cbSize here is 20, the packed size.
        var packed = new SHQUERYRBINFO32 { cbSize = (uint)Marshal.SizeOf<SHQUERYRBINFO32>() };
        var hr = SHQueryRecycleBin32(rootPath, ref packed);
        info.i64Size = packed.i64Size;
        info.i64NumItems = packed.i64NumItems;
        return hr;
    }

    // ---- Named pipes ----

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);

    // ---- System Restore (srrestoreptapi.h, #pragma pack(1)) ----

    public const int BEGIN_SYSTEM_CHANGE = 100;
    /// <summary>
    /// A change is bracketed by BEGIN and END calls; END_SYSTEM_CHANGE with CANCELLED_OPERATION as
    /// the type cancels the restore point with that sequence number.
    /// </summary>
    public const int END_SYSTEM_CHANGE = 101;
    public const int CANCELLED_OPERATION = 13;

    /// <summary>
    /// Pack = 1 as the header declares; llSequenceNumber still falls at offset 8. The description
    /// is a fixed 256-char buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct RESTOREPOINTINFOW
    {
        public int dwEventType;
        public int dwRestorePtType;
        public long llSequenceNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szDescription;
    }

    /// <summary>
    /// Packed, llSequenceNumber sits at offset 4 and the structure is 12 bytes, not 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct STATEMGRSTATUS
    {
        public uint nStatus;
        public long llSequenceNumber;
    }

    [DllImport("srclient.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SRSetRestorePointW(ref RESTOREPOINTINFOW pRestorePtSpec, out STATEMGRSTATUS pSMgrStatus);

    // ---- Memory ----

    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORYSTATUSEX
    {
        /// <summary>
        /// Must be set to the structure's size (2 * 4 + 7 * 8 = 64 bytes) before the call, or
        /// GlobalMemoryStatusEx fails.
        /// </summary>
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    // ---- Performance Data Helper (pdh.h); every call returns a PDH_STATUS ----

    [StructLayout(LayoutKind.Explicit)]
    public struct PDH_FMT_COUNTERVALUE
    {
        /// <summary>
        /// A union: the value starts at offset 8, after CStatus and padding. Which field holds it
        /// depends on the format flags passed to PdhGetFormattedCounterValue.
        /// </summary>
        [FieldOffset(0)] public uint CStatus;
        [FieldOffset(8)] public int longValue;
        [FieldOffset(8)] public double doubleValue;
        [FieldOffset(8)] public long largeValue;
    }

    /// <summary>
    /// Returns a PDH_STATUS, where 0 is success; the query handle comes back as a safe handle.
    /// </summary>
    [DllImport("pdh.dll", EntryPoint = "PdhOpenQueryW", CharSet = CharSet.Unicode)]
    public static extern uint PdhOpenQuery(string? szDataSource, nint dwUserData, out SafePdhQueryHandle phQuery);

    /// <summary>
    /// English counter paths work whatever the system's display language is.
    /// </summary>
    [DllImport("pdh.dll", EntryPoint = "PdhAddEnglishCounterW", CharSet = CharSet.Unicode)]
    public static extern uint PdhAddEnglishCounter(SafePdhQueryHandle hQuery, string szFullCounterPath, nint dwUserData, out nint phCounter);

    /// <summary>
    /// Rate counters need two collections before a formatted value is valid.
    /// </summary>
    [DllImport("pdh.dll")]
    public static extern uint PdhCollectQueryData(SafePdhQueryHandle hQuery);

    [DllImport("pdh.dll")]
    public static extern uint PdhGetFormattedCounterValue(nint hCounter, uint dwFormat, out uint lpdwType, out PDH_FMT_COUNTERVALUE pValue);

    /// <summary>
    /// Takes the raw handle value rather than the safe handle.
    /// </summary>
    [DllImport("pdh.dll")]
    public static extern uint PdhCloseQuery(nint hQuery);

    // ---- Restart Manager (restartmanager.h) ----

    public const int CCH_RM_SESSION_KEY = 32;
    /// <summary>
    /// What RmGetList returns when the array is too small; pnProcInfoNeeded then holds the count
    /// required.
    /// </summary>
    public const int ERROR_MORE_DATA = 234;

    /// <summary>
    /// A process ID together with its start time tells a live process apart from an earlier one
    /// that had the same ID.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RM_UNIQUE_PROCESS
    {
        public uint dwProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    /// <summary>
    /// Fixed inline strings of 256 and 64 chars; RmGetList fills an array of these, so the size of
    /// each element must match the native one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string strAppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string strServiceShortName;
        public int ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;
        [MarshalAs(UnmanagedType.Bool)]
        public bool bRestartable;
    }

    /// <summary>
    /// The key buffer must hold CCH_RM_SESSION_KEY + 1 chars; 0 means success, and the session must
    /// be ended with RmEndSession.
    /// </summary>
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    public static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, char[] strSessionKey);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    public static extern int RmRegisterResources(uint dwSessionHandle, uint nFiles, string[] rgsFilenames,
        uint nApplications, RM_UNIQUE_PROCESS[]? rgApplications, uint nServices, string[]? rgsServiceNames);

    /// <summary>
    /// [In, Out] copies the filled array back. pnProcInfo goes in as the array's capacity and comes
    /// back as the number of entries written.
    /// </summary>
    [DllImport("rstrtmgr.dll")]
    public static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
        [In, Out] RM_PROCESS_INFO[]? rgAffectedApps, out uint lpdwRebootReasons);

    [DllImport("rstrtmgr.dll")]
    public static extern int RmEndSession(uint dwSessionHandle);

    // ---- Volumes and strings ----

    [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetDiskFreeSpace(string lpRootPathName, out uint lpSectorsPerCluster,
        out uint lpBytesPerSector, out uint lpNumberOfFreeClusters, out uint lpTotalNumberOfClusters);

    /// <summary>
    /// cchOutBuf counts characters, not bytes; the return value is an HRESULT with 0 for success.
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    public static extern int SHLoadIndirectString(string pszSource, char[] pszOutBuf, uint cchOutBuf, nint ppvReserved);
}
