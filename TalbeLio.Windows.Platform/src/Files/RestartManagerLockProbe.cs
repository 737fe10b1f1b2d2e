using System.Runtime.Versioning;
using TalbeLio.Engine.Cleanup;
using TalbeLio.Windows.Platform.Native;

namespace TalbeLio.Windows.Platform.Files;

/// <summary>Asks the Restart Manager which processes hold a file open.</summary>
[SupportedOSPlatform("windows")]
public sealed class RestartManagerLockProbe : IFileLockProbe
{
    /// <summary>
    /// <paramref name="holder"/> lists the holding applications; a session the Restart Manager
    /// cannot open answers "not locked", and the move itself then reports any lock.
    /// </summary>
    public bool IsLocked(string path, out string holder)
    {
        holder = string.Empty;
        using var session = new RmSessionHandle();
        if (NativeMethods.RmStartSession(out var handle, 0, new char[NativeMethods.CCH_RM_SESSION_KEY + 1]) != 0)
        {
            return false;
        }
        session.Set(handle);
        if (NativeMethods.RmRegisterResources(handle, 1, [path], 0, null, 0, null) != 0)
        {
            return false;
        }

        uint count = 0;
        NativeMethods.RM_PROCESS_INFO[]? processes = null;
        int rc;
        // The list can grow between the sizing call and the read, so it is asked for again.
        while ((rc = NativeMethods.RmGetList(handle, out var needed, ref count, processes, out _)) == NativeMethods.ERROR_MORE_DATA)
        {
            processes = new NativeMethods.RM_PROCESS_INFO[needed];
            count = needed;
        }
        if (rc != 0 || count == 0 || processes is null)
        {
            return false;
        }
        holder = string.Join(", ", processes.Take((int)count).Select(p => p.strAppName).Distinct());
        return true;
    }
}
