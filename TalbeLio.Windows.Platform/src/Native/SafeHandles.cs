/*
 * Wraps two native handles so they are released when disposed or finalized: a Restart Manager
 * session number kept in the handle field, and a PDH query closed on release.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace TalbeLio.Windows.Platform.Native;

/// <summary>Restart Manager session handle; <see cref="NativeMethods.RmEndSession"/> releases it.</summary>
[SupportedOSPlatform("windows")]
internal sealed class RmSessionHandle : SafeHandle
{
    /// <summary>
    /// Starts at -1, the invalid sentinel, so an unset session is never ended.
    /// </summary>
    public RmSessionHandle() : base(new nint(-1), ownsHandle: true) { }

    public override bool IsInvalid => handle == new nint(-1);

    public uint Session => (uint)handle.ToInt64();

    internal void Set(uint session) => SetHandle(new nint(session));

    protected override bool ReleaseHandle() => NativeMethods.RmEndSession(Session) == 0;
}

[SupportedOSPlatform("windows")]
internal sealed class SafePdhQueryHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public SafePdhQueryHandle() : base(ownsHandle: true) { }

    protected override bool ReleaseHandle() => NativeMethods.PdhCloseQuery(handle) == 0;
}
